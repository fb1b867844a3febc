/*
 * Tracks new and ending BingX USDT-quoted futures contracts by polling the exchange's contract
 * list over REST and publishing the differences as ListingChange events. GetCurrentAsync loads a
 * first snapshot into a symbol-keyed map, arms one-shot launch timers for Upcoming listings and,
 * on its first call, starts a one-minute poll. Each poll maps the JSON contracts to Listing
 * records in MapToListing and diffs them against the map in ApplyDelta, which publishes Added,
 * StatusChanged, ScheduleChanged and Removed events. Launch timers promote an Upcoming listing to
 * Live at its scheduled time without waiting for the next poll. The map is guarded by one lock,
 * and Dispose stops all timers, cancels in-flight requests and completes the event stream.
 */
using System.Net.Http.Json;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.Listings;

public sealed class BingXUsdtFuturesListingAnnouncementSource : IListingAnnouncementSource, IDisposable
{
    /// <summary>
    /// Used both as the first due time and as the period, so the first background poll runs one
    /// minute after the first GetCurrentAsync call.
    /// </summary>
    private static readonly TimeSpan RestPollInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A Live contract whose launchTime is more than 30 days old is dropped by MapToListing, so a
    /// later poll reports it as Removed.
    /// </summary>
    private static readonly TimeSpan LiveListingWindow = TimeSpan.FromDays(30);
    /// <summary>
    /// Same cut-off for contracts whose offTime has passed: 29 days after offTime a contract is
    /// still Delisted, and after 31 days it is dropped.
    /// </summary>
    private static readonly TimeSpan DelistedWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Префиксы TradFi-записей BingX в asset.
    /// NCSK = TradFi Stocks
    /// NCFX = Currency
    /// NCCO = Commodities
    /// NCSI = Indices
    /// Отсекаются через проверку префикса asset.
    /// </summary>
    private static readonly string[] TradFiAssetPrefixes = { "NCSK", "NCFX", "NCCO", "NCSI" };

    private const int StatusActive = 1; // BingX status=1 → Open (торгуется)
    private const string QuoteUsdt = "USDT";
    /// <summary>
    /// Sentinel compared by reference in RestPollOnceAsync, so an API error is told apart from a
    /// real but empty list, which would be diffed and remove every known symbol.
    /// </summary>
    private static readonly Listing[] FailedSnapshot = new Listing[0];

    private readonly HttpClient _httpClient;
    private readonly ILogger<BingXUsdtFuturesListingAnnouncementSource> _logger;

    private readonly Subject<ListingChange> _changes = new();
    /// <summary>
    /// Holds the latest Listing per symbol, matched case-insensitively. It is only read or written
    /// while holding _sync.
    /// </summary>
    private readonly Dictionary<string, Listing> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Holds at most one one-shot timer per symbol. It is touched inside and outside the lock and
    /// from timer callbacks, hence the concurrent dictionary.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Timer> _launchTimers
        = new();

    private System.Threading.Timer? _restTimer;
    /// <summary>
    /// Makes sure the poll timer is created only once, however often GetCurrentAsync is called.
    /// </summary>
    private bool _backgroundStarted;
    private bool _disposed;

    public BingXUsdtFuturesListingAnnouncementSource(
        HttpClient httpClient,
        ILogger<BingXUsdtFuturesListingAnnouncementSource> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public string ExchangeId => "BingX";
    public MarketType MarketType => MarketType.Futures;
    public bool SupportsUpcoming => true;
    public IObservable<ListingChange> Changes => _changes;

    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var listings = await FetchRestSnapshotAsync(cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            // The map is replaced wholesale and no events are published for this seed, so symbols
            // missing from the new snapshot vanish silently here.
            _known.Clear();
            foreach (var l in listings)
                _known[l.Symbol.Value] = l;
        }

        // Поставить LaunchTime-timers для тех, у кого Upcoming + scheduled
        foreach (var l in listings)
        {
            if (l.Status != ListingStatus.Upcoming) continue;
            if (!l.ScheduledLaunchAt.HasValue) continue;

            // Any earlier timer for the same symbol is replaced, so repeated calls do not stack
            // timers.
            ScheduleLaunchTimer(l);
        }

        if (!_backgroundStarted)
        {
            _backgroundStarted = true;
            _restTimer = new System.Threading.Timer(
                OnRestTimer, state: null, RestPollInterval, RestPollInterval);
            _logger.LogInformation(
                "[Service] [BingX] [Listings] [USDT-Futures] REST polling started ({Interval}s)",
                (int)RestPollInterval.TotalSeconds);
        }

        return listings;
    }

    private void OnRestTimer(object? _)
    {
        if (_disposed) return;
        // The task is discarded on purpose, because RestPollOnceAsync catches its own exceptions.
        _ = RestPollOnceAsync();
    }

    private async Task RestPollOnceAsync()
    {
        try
        {
            var snapshot = await FetchRestSnapshotAsync(_cts.Token).ConfigureAwait(false);
            // On an API error the map is left untouched and no events are raised.
            if (ReferenceEquals(snapshot, FailedSnapshot)) return;
            ApplyDelta(snapshot);
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [BingX] [Listings] [USDT-Futures] REST polling failure");
        }
    }

    /// <summary>
    /// Накатить свежий snapshot на локальный state и публиковать события для дельт.
    /// </summary>
    private void ApplyDelta(IReadOnlyList<Listing> incoming)
    {
        // Used after the update loop to find the symbols that disappeared from the exchange list.
        var incomingKeys = new HashSet<string>(incoming.Select(l => l.Symbol.Value), StringComparer.OrdinalIgnoreCase);
        // Events are collected here and published only after the lock is released, so subscribers
        // run without holding _sync.
        var pending = new List<ListingChange>();

        lock (_sync)
        {
            foreach (var fresh in incoming)
            {
                var key = fresh.Symbol.Value;
                if (_known.TryGetValue(key, out var existing))
                {
                    if (existing.Status != fresh.Status)
                    {
                        // When a listing turns Live and the stored entry had no FirstSeenLiveAt,
                        // the current clock is stamped in, replacing the launchTime that
                        // MapToListing puts there.
                        var withTimestamp = (fresh.Status == ListingStatus.Live && existing.FirstSeenLiveAt is null)
                            ? fresh with { FirstSeenLiveAt = DateTime.UtcNow }
                            : fresh;
                        _known[key] = withTimestamp;
                        pending.Add(new ListingChange(ListingChangeKind.StatusChanged, withTimestamp, existing.Status));

                        // Any move away from Upcoming, for example to DelistScheduled, makes the
                        // pending launch timer pointless.
                        if (withTimestamp.Status != ListingStatus.Upcoming)
                            CancelLaunchTimer(key);
                    }
                    else
                    {
                        // When the status is unchanged, only a different schedule counts as a
                        // change. Other differences, such as the newer ObservedAt, are not stored
                        // and raise no event.
                        var oldLaunch = existing.ScheduledLaunchAt;
                        var newLaunch = fresh.ScheduledLaunchAt;
                        if (oldLaunch != newLaunch)
                        {
                            _known[key] = fresh;
                            pending.Add(new ListingChange(ListingChangeKind.ScheduleChanged, fresh, null));

                            // Re-arms the timer for the new launch time.
                            if (fresh.Status == ListingStatus.Upcoming)
                                ScheduleLaunchTimer(fresh);
                        }
                    }
                }
                else
                {
                    // Live listings from MapToListing already carry launchTime in FirstSeenLiveAt,
                    // so they normally pass through unchanged.
                    var live = (fresh.Status == ListingStatus.Live && fresh.FirstSeenLiveAt is null)
                        ? fresh with { FirstSeenLiveAt = DateTime.UtcNow }
                        : fresh;
                    _known[key] = live;
                    pending.Add(new ListingChange(ListingChangeKind.Added, live, null));

                    if (live.Status == ListingStatus.Upcoming)
                        ScheduleLaunchTimer(live);
                }
            }

            // ToList takes a copy of the keys first, because _known is modified inside the loop.
            foreach (var removed in _known.Keys.Where(k => !incomingKeys.Contains(k)).ToList())
            {
                var oldListing = _known[removed];
                _known.Remove(removed);
                pending.Add(new ListingChange(ListingChangeKind.Removed, oldListing, oldListing.Status));
                CancelLaunchTimer(removed);
            }
        }

        foreach (var change in pending)
            _changes.OnNext(change);
    }

    /// <summary>
    /// Поставить точный таймер на Upcoming → Live перезод по ScheduledLaunchAt.
    /// При срабатывании — in-place меняет status, FirstSeenLiveAt = Now, публикует
    /// StatusTransition Upcoming → Live.
    /// </summary>
    private void ScheduleLaunchTimer(Listing listing)
    {
        // Without a scheduled time there is nothing to wait for.
        if (!listing.ScheduledLaunchAt.HasValue) return;

        var key = listing.Symbol.Value;
        CancelLaunchTimer(key);

        var delay = listing.ScheduledLaunchAt.Value - DateTime.UtcNow;
        // A launch time already in the past fires at once, and OnLaunchTimer then promotes the
        // listing if it is still Upcoming.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // A launch 25 days ahead gets no timer. The listing becomes Live only when a later poll
        // maps it as Live, or when a schedule change re-arms a timer.
        if (delay > TimeSpan.FromDays(20))
        {
            // Слишком далёкий launch — полагаемся на REST polling.
            _logger.LogDebug("[Service] [BingX] [Listings] [USDT-Futures] LaunchTime для {Symbol} > 20 дней — полагаемся на REST", key);
            return;
        }

        // A one-shot timer, because the infinite period means it never repeats.
        var timer = new System.Threading.Timer(
            _ => OnLaunchTimer(key),
            state: null,
            dueTime: delay,
            period: System.Threading.Timeout.InfiniteTimeSpan);
        _launchTimers[key] = timer;

        _logger.LogInformation(
            "[Service] [BingX] [Listings] [USDT-Futures] LaunchTime timer для {Symbol}: T-{Delay}",
            key, delay);
    }

    private void CancelLaunchTimer(string key)
    {
        // TryRemove makes cancelling an absent or already-cancelled timer a no-op.
        if (_launchTimers.TryRemove(key, out var existing))
            existing.Dispose();
    }

    private void OnLaunchTimer(string symbol)
    {
        if (_disposed) return;

        ListingChange? change = null;
        lock (_sync)
        {
            // The Upcoming check prevents a second event when a poll has already moved the listing
            // on, or when the symbol was removed.
            if (_known.TryGetValue(symbol, out var known) && known.Status == ListingStatus.Upcoming)
            {
                var promoted = known with
                {
                    Status = ListingStatus.Live,
                    FirstSeenLiveAt = DateTime.UtcNow,
                    ObservedAt = DateTime.UtcNow,
                };
                _known[symbol] = promoted;
                change = new ListingChange(ListingChangeKind.StatusChanged, promoted, ListingStatus.Upcoming);
            }
        }

        if (change is not null)
        {
            _logger.LogInformation(
                "[Service] [BingX] [Listings] [USDT-Futures] LaunchTime fired for {Symbol} — Upcoming→Live",
                symbol);
            _changes.OnNext(change);
        }

        // Drops and disposes the one-shot timer that just fired.
        CancelLaunchTimer(symbol);
    }

    private async Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(CancellationToken cancellationToken)
    {
        // The relative path relies on the HttpClient's BaseAddress.
        using var response = await _httpClient.GetAsync(
                "/openApi/swap/v2/quote/contracts", cancellationToken)
            .ConfigureAwait(false);
        // A non-success HTTP status throws. RestPollOnceAsync catches and logs the exception,
        // while GetCurrentAsync lets it reach its caller.
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(content);

        var root = doc.RootElement;
        // A missing code reads as -1 and is treated as a failure.
        var code = BingXRestParse.ReadInt(root, "code", defaultValue: -1);
        // A non-zero code or missing data array gives an empty list that the background poll skips,
        // so the known state is kept as is.
        if (code != 0 || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            _logger.LogWarning(
                "[Service] [BingX] [Listings] [USDT-Futures] REST пусто или code != 0 (code={Code}, msg={Msg})",
                code, BingXRestParse.ReadString(root, "msg"));
            return FailedSnapshot;
        }

        var result = new List<Listing>();
        var now = DateTime.UtcNow;

        foreach (var contract in data.EnumerateArray())
        {
            // Contracts that fail the filters come back null and are skipped.
            var listing = MapToListing(contract, now);
            if (listing is not null)
                result.Add(listing);
        }

        return result;
    }

    /// <summary>
    /// Returns null to skip a contract. It must have a symbol, USDT as currency and an asset
    /// without a TradFi prefix, and then it is classified by offTime first and by launchTime
    /// otherwise.
    /// </summary>
    private static Listing? MapToListing(JsonElement contract, DateTime now)
    {
        var symbol = BingXRestParse.ReadString(contract, "symbol");
        if (string.IsNullOrEmpty(symbol)) return null;

        // A missing asset becomes an empty string, which matches no prefix.
        var asset = BingXRestParse.ReadString(contract, "asset") ?? string.Empty;
        var currency = BingXRestParse.ReadString(contract, "currency") ?? string.Empty;

        // Только USDT-Margined контракты.
        if (!string.Equals(currency, QuoteUsdt, StringComparison.OrdinalIgnoreCase))
            return null;

        // Только криптовалютные контракты: отсекаем TradFi (stocks/forex/commodities/indices)
        // по префиксу asset.
        foreach (var prefix in TradFiAssetPrefixes)
        {
            if (asset.StartsWith(prefix, StringComparison.Ordinal))
                return null;
        }

        // Контракт с offTime: в будущем → делистинг запланирован; в прошлом и недавно → Delisted.
        // После DelistedWindow фильтр выбрасывает → Change=Removed.
        var offTime = TryReadUnixMs(contract, "offTime");
        if (offTime.HasValue)
        {
            ListingStatus delistedStatus;
            if (offTime.Value > now)
                delistedStatus = ListingStatus.DelistScheduled;
            else if (now - offTime.Value > DelistedWindow)
                return null;
            else
                delistedStatus = ListingStatus.Delisted;

            return new Listing(
                ExchangeId: "BingX",
                Symbol: new Symbol(symbol),
                MarketType: MarketType.Futures,
                BaseAsset: asset,
                QuoteAsset: currency,
                Status: delistedStatus,
                Source: ListingSource.OfficialExchangeApi,
                ScheduledLaunchAt: offTime,
                FirstSeenLiveAt: null,
                ObservedAt: now);
        }

        // A contract with neither a usable offTime nor a launchTime is ignored.
        var launchTime = TryReadUnixMs(contract, "launchTime");
        if (!launchTime.HasValue) return null;

        ListingStatus status;

        // A future launch counts as Upcoming whatever the contract's status field says.
        if (launchTime.Value > now)
        {
            status = ListingStatus.Upcoming;
        }
        else
        {
            // A missing status reads as 0 and so is never treated as active.
            var contractStatus = BingXRestParse.ReadInt(contract, "status", defaultValue: 0);
            if (contractStatus != StatusActive)
                return null;

            // With launchTime 45 days ago, the 30-day window is exceeded and the contract is
            // skipped.
            if (now - launchTime.Value > LiveListingWindow)
                return null;

            status = ListingStatus.Live;
        }

        return new Listing(
            ExchangeId: "BingX",
            Symbol: new Symbol(symbol),
            MarketType: MarketType.Futures,
            BaseAsset: asset,
            QuoteAsset: currency,
            Status: status,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: launchTime,
            FirstSeenLiveAt: status == ListingStatus.Live ? launchTime : null,
            ObservedAt: now);
    }

    private static DateTime? TryReadUnixMs(JsonElement parent, string name)
    {
        if (!BingXRestParse.ReadInt64(parent, name, out var ms))
            return null;
        // Zero or negative timestamps are treated as absent.
        if (ms <= 0) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
    }

    public void Dispose()
    {
        // A second Dispose call does nothing.
        if (_disposed) return;
        _disposed = true;

        _restTimer?.Dispose();
        foreach (var t in _launchTimers.Values) t.Dispose();
        _launchTimers.Clear();

        // Cancels an in-flight poll request, whose OperationCanceledException RestPollOnceAsync
        // swallows.
        _cts.Cancel();
        _cts.Dispose();

        // Signals subscribers that the stream has ended before the subject is disposed.
        _changes.OnCompleted();
        _changes.Dispose();
    }
}
