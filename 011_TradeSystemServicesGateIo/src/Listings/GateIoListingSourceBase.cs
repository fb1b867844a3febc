using System.Collections.Concurrent;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.Listings;

/// <summary>
/// Общая логика Gate.io-источника листингов для одного рынка — спот и фьючерсы. Наследники дают
/// только: <see cref="MarketType"/>, вид анонса своего рынка и REST-снимок. Ниже:
/// <list type="bullet">
/// <item><description>REST-снимок каждую минуту — delta против прошлого снимка;</description></item>
/// <item><description><see cref="GateIoAnnouncementFeed"/> — активы, которых ещё нет в REST,
/// добавляются по анонсу своего вида (<see cref="ListingAnnouncementKind"/>);</description></item>
/// <item><description>точный таймер на LaunchTime для предстоящих.</description></item>
/// </list>
/// </summary>
public abstract class GateIoListingSourceBase : IListingAnnouncementSource, IDisposable
{
    protected static readonly TimeSpan RestPollInterval = TimeSpan.FromMinutes(1);
    protected static readonly TimeSpan LiveListingWindow = TimeSpan.FromDays(30);

    /// <summary>Окно после даты делистинга, в течение которого снятая пара ещё показывается как Delisted.</summary>
    protected static readonly TimeSpan DelistedWindow = TimeSpan.FromDays(7);

    private static readonly TimeSpan AnnouncementTtl = TimeSpan.FromDays(3);

    private static readonly TimeSpan MaxTimerLead = TimeSpan.FromDays(20);

    protected readonly HttpClient HttpClient;
    private readonly GateIoAnnouncementFeed? _feed;
    protected readonly ILogger Logger;

    private readonly Subject<ListingChange> _changes = new();
    private readonly Dictionary<string, Listing> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, Timer> _launchTimers = new();

    private Timer? _restTimer;
    private bool _backgroundStarted;
    private bool _disposed;

    protected GateIoListingSourceBase(HttpClient httpClient, GateIoAnnouncementFeed? feed, ILogger logger)
    {
        HttpClient = httpClient;
        _feed = feed;
        Logger = logger;
    }

    public string ExchangeId => GateIoExchange.Id;
    public abstract MarketType MarketType { get; }

    /// <summary>Короткая метка рынка («spot» / «futures») для читаемых логов.</summary>
    protected abstract string MarketLabel { get; }

    /// <summary>Вид анонса, который добавляет предстоящие листинги этого рынка.</summary>
    protected abstract GateIoAnnouncementKind ListingAnnouncementKind { get; }

    public bool SupportsUpcoming => true;
    public IObservable<ListingChange> Changes => _changes;

    /// <summary>Первый вызов возвращает полный снимок и включает фоновый polling.</summary>
    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var snapshot = await BuildSnapshotAsync(cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            // _known is replaced wholesale, so the first delta after this call compares against
            // exactly the snapshot returned to the caller.
            _known.Clear();
            foreach (var listing in snapshot)
                _known[listing.Symbol.Value] = listing;
        }

        foreach (var listing in snapshot)
        {
            if (listing.Status == ListingStatus.Upcoming && listing.ScheduledLaunchAt is not null)
                ScheduleLaunchTimer(listing);
        }

        // Calling this again re-reads state and replaces _known without raising events, but the
        // REST timer is created only once.
        if (!_backgroundStarted)
        {
            _backgroundStarted = true;
            _restTimer = new Timer(OnRestTimer, state: null, dueTime: RestPollInterval, period: RestPollInterval);
            Logger.LogInformation(
                "[Service] [GateIo] [Listings] [{Market}] REST polling started ({Interval}s)",
                MarketLabel, (int)RestPollInterval.TotalSeconds);
        }

        return snapshot;
    }

    /// <summary>REST-снимок листингов + анонсы фида.</summary>
    private async Task<IReadOnlyList<Listing>> BuildSnapshotAsync(CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // A pair still Upcoming past its launch time is reported Live here, as the launch timer would.
        var restRows = (await FetchRestSnapshotAsync(now, cancellationToken).ConfigureAwait(false))
            .Select(l => l.Status == ListingStatus.Upcoming && l.ScheduledLaunchAt <= now
                ? l with { Status = ListingStatus.Live, FirstSeenLiveAt = l.ScheduledLaunchAt } : l)
            .ToList();

        if (_feed is null)
            return restRows;

        IReadOnlyList<GateIoAnnouncement> announcements;
        try
        {
            announcements = await _feed.GetAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [GateIo] [Listings] [{Market}] Фид анонсов недоступен — только REST", MarketLabel);
            announcements = Array.Empty<GateIoAnnouncement>();
        }

        var byKey = new Dictionary<string, Listing>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in restRows)
            byKey[r.Symbol.Value] = r;

        var announcementAdded = 0;
        // Announcements are walked oldest first, and the first one for a symbol claims it. Later
        // announcements for the same asset are skipped by the byKey check.
        foreach (var announcement in announcements.OrderBy(x => x.PublishedAtUtc))
        {
            // Наблюдение забывается после TTL: без него запись, известная только по анонсу,
            // жила бы вечно.
            if (announcement.Kind != ListingAnnouncementKind
                || (announcement.ScheduledAtUtc ?? announcement.PublishedAtUtc) + AnnouncementTtl < now)
                continue;

            foreach (var asset in announcement.Assets)
            {
                // The announcement carries only the asset, so the symbol is always built as the USDT
                // pair, for example "ABC" becomes "ABC_USDT".
                var symbolValue = asset + "_USDT";
                // REST data wins: an announcement is dropped once its symbol appears in the snapshot,
                // so it cannot shadow an existing market.
                if (byKey.ContainsKey(symbolValue) || IsExcludedAnnouncement(announcement, asset))
                    continue;

                // A launch time already in the past, or a missing one, yields Announced rather than
                // Upcoming, so no launch timer is created for it.
                var status = announcement.ScheduledAtUtc is { } launch && launch > now
                    ? ListingStatus.Upcoming
                    : ListingStatus.Announced;
                byKey[symbolValue] = new Listing(
                    ExchangeId: GateIoExchange.Id,
                    Symbol: new Symbol(symbolValue),
                    MarketType: MarketType,
                    BaseAsset: asset,
                    QuoteAsset: "USDT",
                    Status: status,
                    Source: ListingSource.Scraper,
                    ScheduledLaunchAt: announcement.ScheduledAtUtc,
                    FirstSeenLiveAt: null,
                    ObservedAt: now);
                announcementAdded++;
            }
        }

        if (announcementAdded > 0)
            Logger.LogInformation(
                "[Service] [GateIo] [Listings] [{Market}] Анонсы: добавлено предстоящих={Added}",
                MarketLabel, announcementAdded);

        return byKey.Values.ToList();
    }

    private void OnRestTimer(object? state)
    {
        // Dispose sets _disposed before stopping the timers, so a callback already in flight does
        // nothing.
        if (_disposed) return;
        _ = RestPollOnceAsync();
    }

    private async Task RestPollOnceAsync()
    {
        try
        {
            var incoming = await BuildSnapshotAsync(_cts.Token).ConfigureAwait(false);
            ApplyDelta(incoming);
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [GateIo] [Listings] [{Market}] REST polling failure", MarketLabel);
        }
    }

    private void ApplyDelta(IReadOnlyList<Listing> incoming)
    {
        var changes = new List<ListingChange>();
        var incomingKeys = new HashSet<string>(incoming.Select(l => l.Symbol.Value), StringComparer.OrdinalIgnoreCase);

        lock (_sync)
        {
            foreach (var incomingListing in incoming)
            {
                var listing = incomingListing;
                var key = listing.Symbol.Value;
                if (_known.TryGetValue(key, out var prev))
                {
                    // A status change is reported as StatusChanged together with the previous status.
                    // When only the launch time moves, the change is ScheduleChanged. If neither differs,
                    // no event is raised and the stored listing is kept.
                    if (prev.Status != listing.Status)
                    {
                        // FirstSeenLiveAt is stamped once, on the first transition to Live. A
                        // listing that already has it keeps the original moment.
                        if (listing.Status == ListingStatus.Live && prev.FirstSeenLiveAt is null)
                            listing = listing with { FirstSeenLiveAt = DateTime.UtcNow };
                        _known[key] = listing;
                        changes.Add(new ListingChange(ListingChangeKind.StatusChanged, listing, prev.Status));

                        // The launch timer only exists while a listing is Upcoming. Any other
                        // status cancels it, and a return to Upcoming reschedules it for the new
                        // time.
                        if (listing.Status != ListingStatus.Upcoming)
                            CancelLaunchTimer(key);
                        else
                            ScheduleLaunchTimer(listing);
                    }
                    else if (prev.ScheduledLaunchAt != listing.ScheduledLaunchAt)
                    {
                        _known[key] = listing;
                        changes.Add(new ListingChange(ListingChangeKind.ScheduleChanged, listing));
                        if (listing.Status == ListingStatus.Upcoming)
                            ScheduleLaunchTimer(listing);
                    }
                }
                else
                {
                    if (listing.Status == ListingStatus.Live && listing.FirstSeenLiveAt is null)
                        listing = listing with { FirstSeenLiveAt = DateTime.UtcNow };
                    _known[key] = listing;
                    changes.Add(new ListingChange(ListingChangeKind.Added, listing));
                    if (listing.Status == ListingStatus.Upcoming)
                        ScheduleLaunchTimer(listing);
                }
            }

            // Символы, которых нет в свежем снимке: объявленный к снятию становится Delisted,
            // остальные удаляются с событием Removed.
            foreach (var key in _known.Keys.Where(k => !incomingKeys.Contains(k)).ToList())
            {
                var prev = _known[key];
                CancelLaunchTimer(key);
                // Only a listing in DelistScheduled state is kept and moved to Delisted. Any other
                // symbol missing from the snapshot is dropped with a Removed event.
                if (prev.Status == ListingStatus.DelistScheduled)
                {
                    var delisted = prev with { Status = ListingStatus.Delisted, ObservedAt = DateTime.UtcNow };
                    _known[key] = delisted;
                    changes.Add(new ListingChange(ListingChangeKind.StatusChanged, delisted, prev.Status));
                }
                else
                {
                    _known.Remove(key);
                    changes.Add(new ListingChange(ListingChangeKind.Removed, prev, prev.Status));
                }
            }
        }

        // Events are raised only after the lock is released, so subscribers that call back into
        // this source cannot deadlock on _sync or see a half-applied delta.
        foreach (var change in changes)
            _changes.OnNext(change);
    }

    private void ScheduleLaunchTimer(Listing listing)
    {
        if (listing.ScheduledLaunchAt is null) return;
        var key = listing.Symbol.Value;

        // Any earlier timer for the symbol is disposed first, so there is at most one pending
        // timer per key.
        CancelLaunchTimer(key);

        var delay = listing.ScheduledLaunchAt.Value - DateTime.UtcNow;
        // A launch time that has already passed fires almost immediately instead of passing a
        // negative due time to Timer.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // Launch times more than 20 days away get no timer. A later poll, once the time is within
        // range, schedules one, and until then the REST status decides.
        if (delay > MaxTimerLead)
        {
            Logger.LogDebug("[Service] [GateIo] [Listings] [{Market}] Дата запуска {Symbol} > 20 дней — полагаемся на REST",
                MarketLabel, key);
            return;
        }

        var timer = new Timer(_ => OnLaunchTimer(key), null, delay, Timeout.InfiniteTimeSpan);
        _launchTimers[key] = timer;
        Logger.LogInformation(
            "[Service] [GateIo] [Listings] [{Market}] LaunchTime timer для {Symbol}: T-{Delay}",
            MarketLabel, key, delay);
    }

    private void CancelLaunchTimer(string key)
    {
        if (_launchTimers.TryRemove(key, out var t))
            t.Dispose();
    }

    private void OnLaunchTimer(string symbol)
    {
        if (_disposed) return;

        ListingChange? change = null;
        lock (_sync)
        {
            // The timer promotes the listing only if it is still Upcoming. If a poll has already
            // changed or removed it, the timer just cleans itself up.
            if (_known.TryGetValue(symbol, out var prev) && prev.Status == ListingStatus.Upcoming)
            {
                var promoted = prev with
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
            Logger.LogInformation(
                "[Service] [GateIo] [Listings] [{Market}] LaunchTime fired for {Symbol} — Upcoming→Live", MarketLabel, symbol);
            _changes.OnNext(change);
        }

        // This is a one-shot timer. Removing it from the map disposes it after it fires.
        CancelLaunchTimer(symbol);
    }

    /// <summary>Базовые исключения анонсов: плечевые токены в листинг не идут.</summary>
    protected virtual bool IsExcludedAnnouncement(GateIoAnnouncement announcement, string asset) =>
        GateIoSymbols.IsLeveragedToken(asset);

    /// <summary>Unix-время (секунды Gate.io; миллисекунды распознаются по величине) из поля объекта.</summary>
    protected static DateTime? ReadUnixSeconds(JsonElement parent, string name)
    {
        // Missing, unreadable, zero or negative values all yield null rather than the Unix epoch.
        if (!GateIoJson.ReadUnixMs(parent, name, out var ms) || ms <= 0)
            return null;
        return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
    }

    /// <summary>Снимок листингов рынка с REST.</summary>
    protected abstract Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(DateTime now, CancellationToken cancellationToken);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _restTimer?.Dispose();
        foreach (var kv in _launchTimers)
            kv.Value.Dispose();
        _launchTimers.Clear();
        _cts.Cancel();
        _cts.Dispose();
        _changes.OnCompleted();
        _changes.Dispose();
    }
}
