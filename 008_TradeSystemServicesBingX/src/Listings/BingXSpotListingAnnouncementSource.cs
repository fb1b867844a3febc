/*
 * Tracks BingX spot symbols, turns them into listing records and publishes change notices.
 * GetCurrentAsync fetches the symbol list, replaces the known set and arms launch timers. On its
 * first call it also starts a one-minute poll. Each poll compares a new snapshot with the known
 * set in ApplyDelta and pushes notices through Changes. One-shot launch timers move an Upcoming
 * symbol to Live at its launch time without waiting for a poll. The known set is guarded by _sync,
 * and both ApplyDelta and OnLaunchTimer emit notices only after releasing the lock.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.Listings;

/// <summary>
/// Источник объявлений о листингах монет в спот-сегменте BingX.
/// Список <c>MarketType</c> не учитывается — только спот.
///
/// Архитектура: REST-снапшот каждые 60 сек (появление и исчезновение символов)
/// плюс <see cref="Timer"/> на каждую известную будущую дату
/// запуска (<c>LaunchTime</c>) — push Upcoming→Live в момент открытия торгов.
/// </summary>
public sealed class BingXSpotListingAnnouncementSource : IListingAnnouncementSource, IDisposable
{
    /// <summary>
    /// Period of the background snapshot poll; the first poll runs one period after the first
    /// GetCurrentAsync call.
    /// </summary>
    private static readonly TimeSpan RestPollInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Live symbols whose timeOnline is older than this are dropped by MapToListing, so a known
    /// Live symbol ageing past 30 days leaves the snapshot and is then reported as Removed.
    /// </summary>
    private static readonly TimeSpan LiveListingWindow = TimeSpan.FromDays(30);
    /// <summary>
    /// Symbols whose offTime passed more than this long ago are dropped from snapshots; within the
    /// window they stay listed as Delisted.
    /// </summary>
    private static readonly TimeSpan DelistedWindow   = TimeSpan.FromDays(30);
    /// <summary>
    /// Value of the per-symbol status field that MapToListing requires before treating a past
    /// timeOnline as Live.
    /// </summary>
    private const int StatusActive = 1;
    /// <summary>
    /// Returned by FetchRestSnapshotAsync for an error payload and checked by reference, so a valid
    /// but empty symbol list, which is a fresh list, is not taken for a failure.
    /// </summary>
    private static readonly Listing[] FailedSnapshot = new Listing[0];

    private readonly HttpClient _httpClient;
    private readonly ILogger<BingXSpotListingAnnouncementSource> _logger;
    private readonly Subject<ListingChange> _changes = new();
    /// <summary>
    /// Latest record per symbol string, matched case-insensitively; read and written only under
    /// _sync.
    /// </summary>
    private readonly Dictionary<string, Listing> _known =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private Timer? _restTimer;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// At most one launch timer per symbol, because ScheduleLaunchTimer cancels the old one before
    /// adding a new one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Timer> _launchTimers = new();
    private bool _backgroundStarted;
    private bool _disposed;

    public string ExchangeId => "BingX";
    public MarketType MarketType => MarketType.Spot;
    public bool SupportsUpcoming => true;

    public IObservable<ListingChange> Changes => _changes;

    public BingXSpotListingAnnouncementSource(HttpClient httpClient, ILogger<BingXSpotListingAnnouncementSource> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Replaces the known set without emitting notices, so subscribers only see differences found
    /// by later polls. The returned list is the snapshot as produced, which is the empty sentinel
    /// when the response carried an error code.
    /// </summary>
    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var rest = await FetchRestSnapshotAsync(cancellationToken).ConfigureAwait(false);
        lock (_sync)
        {
            _known.Clear();
            foreach (var l in rest) _known[l.Symbol.Value] = l;
        }
        foreach (var l in rest)
        {
            if (l.Status == ListingStatus.Upcoming && l.ScheduledLaunchAt.HasValue)
                ScheduleLaunchTimer(l);
        }
        if (!_backgroundStarted)
        {
            _backgroundStarted = true;
            _restTimer = new Timer(OnRestTimer, null, RestPollInterval, RestPollInterval);
            _logger.LogInformation("[Service] [BingX] [Listings] [Spot] REST polling started ({Interval}s)",
                (int)RestPollInterval.TotalSeconds);
        }
        return rest;
    }

    /// <summary>
    /// The poll is started but not awaited; RestPollOnceAsync catches its own failures, so nothing
    /// escapes onto the timer thread.
    /// </summary>
    private void OnRestTimer(object? state)
    {
        if (_disposed) return;
        _ = RestPollOnceAsync();
    }

    private async Task RestPollOnceAsync()
    {
        try
        {
            var rest = await FetchRestSnapshotAsync(_cts.Token).ConfigureAwait(false);
            // An error payload leaves the known set untouched; passing the empty sentinel to
            // ApplyDelta would report every known symbol as Removed.
            if (ReferenceEquals(rest, FailedSnapshot)) return;
            ApplyDelta(rest);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [BingX] [Listings] [Spot] REST polling failure");
        }
    }

    /// <summary>
    /// Compares a fresh snapshot with the known set and emits Added, StatusChanged, ScheduleChanged
    /// and Removed notices. A symbol missing from the snapshot counts as removed; snapshots from
    /// error responses are not passed here.
    /// </summary>
    private void ApplyDelta(IReadOnlyList<Listing> incoming)
    {
        // Notices are gathered under the lock and emitted after it, so subscriber code never runs
        // while _sync is held.
        var pending = new List<ListingChange>();
        var incomingKeys = new HashSet<string>(incoming.Select(l => l.Symbol.Value), StringComparer.OrdinalIgnoreCase);

        lock (_sync)
        {
            foreach (var l in incoming)
            {
                var key = l.Symbol.Value;
                if (_known.TryGetValue(key, out var prev))
                {
                    if (prev.Status != l.Status)
                    {
                        // Stamps the current time as first-live only when the previous record had
                        // none, e.g. an Upcoming symbol that a snapshot now reports as Live.
                        var upgraded = l.Status == ListingStatus.Live && prev.FirstSeenLiveAt is null
                            ? l with { FirstSeenLiveAt = DateTime.UtcNow }
                            : l;
                        _known[key] = upgraded;
                        pending.Add(new ListingChange(ListingChangeKind.StatusChanged, upgraded, prev.Status));
                        // A symbol that has left Upcoming no longer needs its launch timer.
                        if (upgraded.Status != ListingStatus.Upcoming) CancelLaunchTimer(key);
                    }
                    else if (prev.ScheduledLaunchAt != l.ScheduledLaunchAt)
                    {
                        _known[key] = l;
                        pending.Add(new ListingChange(ListingChangeKind.ScheduleChanged, l));
                        if (l.Status == ListingStatus.Upcoming) ScheduleLaunchTimer(l);
                    }
                }
                else
                {
                    var enriched = l.Status == ListingStatus.Live && l.FirstSeenLiveAt is null
                        ? l with { FirstSeenLiveAt = DateTime.UtcNow }
                        : l;
                    _known[key] = enriched;
                    pending.Add(new ListingChange(ListingChangeKind.Added, enriched));
                    if (enriched.Status == ListingStatus.Upcoming) ScheduleLaunchTimer(enriched);
                }
            }

            // Absent symbols include those MapToListing filtered out, such as a delisting older
            // than DelistedWindow.
            var removed = _known.Keys.Where(k => !incomingKeys.Contains(k)).ToList();
            foreach (var key in removed)
            {
                var prev = _known[key];
                _known.Remove(key);
                pending.Add(new ListingChange(ListingChangeKind.Removed, prev, prev.Status));
                CancelLaunchTimer(key);
            }
        }

        foreach (var ch in pending) _changes.OnNext(ch);
    }

    // ==================== LaunchTime timers (Upcoming → Live) ====================

    private void ScheduleLaunchTimer(Listing listing)
    {
        if (!listing.ScheduledLaunchAt.HasValue) return;
        var key = listing.Symbol.Value;
        CancelLaunchTimer(key);
        // A past launch time is clamped to zero so the timer fires at once. Beyond 20 days no
        // timer is set, and the switch to Live comes from a later snapshot. For example, a launch
        // in 3 hours gets a timer due in 3 hours, while one in 25 days gets none.
        var dueIn = listing.ScheduledLaunchAt.Value - DateTime.UtcNow;
        if (dueIn < TimeSpan.Zero) dueIn = TimeSpan.Zero;
        if (dueIn > TimeSpan.FromDays(20))
        {
            _logger.LogDebug("[Service] [BingX] [Listings] [Spot] LaunchTime для {Symbol} > 20 дней — полагаемся на REST", key);
            return;
        }
        // A period of InfiniteTimeSpan makes the timer fire only once.
        var t = new Timer(_ => OnLaunchTimer(key), null, dueIn, Timeout.InfiniteTimeSpan);
        _launchTimers[key] = t;
        _logger.LogInformation("[Service] [BingX] [Listings] [Spot] LaunchTime timer для {Symbol}: T-{Delay}", key, dueIn);
    }

    private void CancelLaunchTimer(string key)
    {
        if (_launchTimers.TryRemove(key, out var t)) t.Dispose();
    }

    /// <summary>
    /// Runs on a timer thread and promotes the symbol only if the known set still holds it as
    /// Upcoming. If a poll has already moved or removed it, nothing is emitted. The final cancel
    /// drops this timer's entry either way.
    /// </summary>
    private void OnLaunchTimer(string symbol)
    {
        if (_disposed) return;
        ListingChange? notice = null;
        lock (_sync)
        {
            if (_known.TryGetValue(symbol, out var prev) && prev.Status == ListingStatus.Upcoming)
            {
                var live = prev with
                {
                    Status = ListingStatus.Live,
                    FirstSeenLiveAt = DateTime.UtcNow,
                    ObservedAt = DateTime.UtcNow
                };
                _known[symbol] = live;
                notice = new ListingChange(ListingChangeKind.StatusChanged, live, ListingStatus.Upcoming);
            }
        }
        if (notice is not null)
        {
            _logger.LogInformation("[Service] [BingX] [Listings] [Spot] LaunchTime fired for {Symbol} — Upcoming→Live", symbol);
            _changes.OnNext(notice);
        }
        CancelLaunchTimer(symbol);
    }

    // ==================== REST snapshot ====================

    private async Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(CancellationToken cancellationToken)
    {
        using var resp = await _httpClient.GetAsync("/openApi/spot/v1/common/symbols", cancellationToken).ConfigureAwait(false);
        // A non-success HTTP status throws here; the poll logs it, while GetCurrentAsync lets it
        // reach the caller.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // -1 is the fallback value, which the check below rejects like any code other than 0.
        var code = BingXRestParse.ReadInt(root, "code", -1);
        if (code != 0 || !root.TryGetProperty("data", out var data) || !data.TryGetProperty("symbols", out var symbols) || symbols.ValueKind != JsonValueKind.Array)
        {
            _logger.LogWarning("[Service] [BingX] [Listings] [Spot] REST пусто или code != 0 (code={Code}, msg={Msg})",
                code, BingXRestParse.ReadString(root, "msg"));
            return FailedSnapshot;
        }

        var result = new List<Listing>();
        // One timestamp for the whole snapshot, so every entry's status and observation time are
        // judged against the same moment.
        var now = DateTime.UtcNow;
        foreach (var sym in symbols.EnumerateArray())
        {
            var listing = MapToListing(sym, now);
            if (listing is not null) result.Add(listing);
        }
        return result;
    }

    private static Listing? MapToListing(JsonElement sym, DateTime now)
    {
        var symbol = BingXRestParse.ReadString(sym, "symbol");
        if (string.IsNullOrEmpty(symbol)) return null;

        // Splits at the last dash: ABC-USDT gives base ABC and quote USDT, while -USDT or ABC- are
        // rejected.
        var dashIdx = symbol.LastIndexOf('-');
        if (dashIdx <= 0 || dashIdx >= symbol.Length - 1) return null;
        var baseAsset = symbol[..dashIdx];
        var quoteAsset = symbol[(dashIdx + 1)..];

        // An offTime takes precedence over timeOnline: a future one gives DelistScheduled, 10 days
        // ago gives Delisted, and 40 days ago drops the symbol.
        var offTime = TryReadUnixMs(sym, "offTime");
        if (offTime.HasValue)
        {
            ListingStatus st;
            if (offTime.Value > now) st = ListingStatus.DelistScheduled;
            else if (now - offTime.Value > DelistedWindow) return null;
            else st = ListingStatus.Delisted;
            return new Listing("BingX", new Symbol(symbol), MarketType.Spot,
                baseAsset, quoteAsset, st, ListingSource.Scraper, offTime, null, now);
        }

        var timeOnline = TryReadUnixMs(sym, "timeOnline");
        if (!timeOnline.HasValue) return null;

        ListingStatus status;
        // A future timeOnline means Upcoming whatever the status field says. A past one needs
        // status 1 and an age within LiveListingWindow, so a symbol online 45 days ago is dropped.
        if (timeOnline.Value > now) status = ListingStatus.Upcoming;
        else
        {
            var statusCode = BingXRestParse.ReadInt(sym, "status", 0);
            if (statusCode != StatusActive) return null;
            if (now - timeOnline.Value > LiveListingWindow) return null;
            status = ListingStatus.Live;
        }

        var scheduled = timeOnline;
        // For Live entries the launch time doubles as the first-live time; Upcoming entries get
        // none until they go Live.
        var firstSeenLive = status == ListingStatus.Live ? timeOnline : null;
        return new Listing("BingX", new Symbol(symbol), MarketType.Spot,
            baseAsset, quoteAsset, status, ListingSource.Scraper, scheduled, firstSeenLive, now);
    }

    private static DateTime? TryReadUnixMs(JsonElement parent, string name)
    {
        if (!BingXRestParse.ReadInt64(parent, name, out var ms)) return null;
        // Zero or negative values are treated as absent.
        if (ms <= 0) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
    }

    /// <summary>
    /// Stops the poll and launch timers and cancels an in-flight poll fetch through _cts. It then
    /// completes Changes, so subscribers receive OnCompleted.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _restTimer?.Dispose();
        foreach (var t in _launchTimers.Values) t.Dispose();
        _launchTimers.Clear();
        _cts.Cancel();
        _cts.Dispose();
        _changes.OnCompleted();
        _changes.Dispose();
    }
}
