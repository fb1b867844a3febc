/*
 * Tracks the instrument listings of one OKX instrument type and publishes additions, status
 * changes, schedule changes and removals as an observable stream. GetCurrentAsync fetches the
 * instrument list over REST and silently replaces the cache with it. Its first successful call
 * also starts a stream subscription, when a coordinator was given, and a periodic REST poll. Polls
 * are full snapshots, so cached symbols missing from them are reported Removed, while stream
 * messages are partial and only add or update. Both paths convert raw instruments through
 * ToListing, merge them in Apply under one lock, and emit the collected changes after the lock is
 * released.
 */
using System.Globalization;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.Okx.Rest;
using TradeSystem.Services.Okx.Streams;

namespace TradeSystem.Services.Okx.Listings;

public sealed class OkxListingAnnouncementSource : IListingAnnouncementSource, IDisposable
{
    private static readonly TimeSpan DefaultRestPollInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ListingHorizon = TimeSpan.FromDays(30);

    private readonly IExchangeStreamCoordinator? coordinator;
    private readonly TimeSpan restPollInterval;
    private readonly HttpClient httpClient;
    private readonly string instType;
    private readonly ILogger<OkxListingAnnouncementSource> logger;
    private readonly Subject<ListingChange> changeSubject = new();
    /// <summary>
    /// Keyed by symbol text, ignoring case, so symbols differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Listing> cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object cacheGate = new();
    /// <summary>
    /// Passed only to timer-driven fetches. Dispose cancels it so in-flight polls stop.
    /// </summary>
    private readonly CancellationTokenSource heartbeatCancellation = new();
    private IDisposable? subscription;
    private Timer? restTimer;
    private bool initialSeedCompleted;
    private bool disposed;

    public OkxListingAnnouncementSource(
        string instType,
        MarketType marketType,
        IExchangeStreamCoordinator? coordinator,
        HttpClient httpClient,
        ILogger<OkxListingAnnouncementSource> logger,
        TimeSpan? restPollInterval = null)
    {
        this.instType = instType;
        MarketType = marketType;
        this.coordinator = coordinator;
        this.httpClient = httpClient;
        this.logger = logger;
        // The interval is used as both due time and period, so the first poll runs one full
        // interval after Start.
        this.restPollInterval = restPollInterval ?? DefaultRestPollInterval;
    }

    public string ExchangeId => ExchangeIds.Okx;

    public MarketType MarketType { get; }

    public bool SupportsUpcoming => true;

    public IObservable<ListingChange> Changes => changeSubject;

    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        // If the fetch throws, the exception reaches the caller, the cache keeps its previous
        // contents, and Start is not reached.
        var listings = await FetchOnceAsync(cancellationToken).ConfigureAwait(false);
        lock (cacheGate)
        {
            // The cache is replaced wholesale and no changes are emitted, so subscribers only see
            // differences found by later polls or stream messages against this seed.
            cache.Clear();
            foreach (var listing in listings)
            {
                cache[listing.Symbol.Value] = listing;
            }
        }

        // Only the first completed call starts background work. Later calls just reseed the cache.
        if (!initialSeedCompleted)
        {
            initialSeedCompleted = true;
            Start();
        }

        return listings;
    }

    private void Start()
    {
        // Keeps a seed that completes after Dispose from creating a timer or subscription.
        if (disposed)
        {
            return;
        }

        if (coordinator is not null)
        {
            var streamKey = OkxExchangeProtocol.BuildStreamKey(ExchangeId, instType);
            subscription = coordinator.Subscribe(streamKey, OnConnectionMessage);
            logger.LogInformation("OKX {InstType} 公告 heartbeat 订阅启动 (stream={Stream})", instType, streamKey);
        }

        restTimer = new Timer(OnTimerTick, null, restPollInterval, restPollInterval);
    }

    private void OnTimerTick(object? _)
    {
        if (disposed)
        {
            return;
        }

        // The task is discarded. RefreshAsync catches every exception itself, so failures end up
        // in the log rather than in an unobserved task.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Cancellation caused by Dispose is swallowed without logging. Any other failure is
            // logged and leaves the cache as it was.
            var listings = await FetchOnceAsync(heartbeatCancellation.Token).ConfigureAwait(false);
            Apply(listings, isFullSnapshot: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "OKX {InstType} 公告定时刷新异常", instType);
        }
    }

    private void OnConnectionMessage(string payload)
    {
        try
        {
            // Stream payloads are a bare JSON array of instruments rather than the REST envelope.
            // Entries that ToListing rejects are dropped.
            var ticks = JsonSerializer.Deserialize<List<OkxInstrumentTickDto>>(payload);
            if (ticks is null || ticks.Count == 0)
            {
                return;
            }

            var listings = new List<Listing>(ticks.Count);
            foreach (var tick in ticks)
            {
                var listing = ToListing(tick);
                if (listing is not null)
                {
                    listings.Add(listing);
                }
            }

            // Not a full snapshot, so a heartbeat can never remove a cached symbol.
            Apply(listings, isFullSnapshot: false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "解析 OKX {InstType} 公告 heartbeat 失败", instType);
        }
    }

    private void Apply(IReadOnlyList<Listing> listings, bool isFullSnapshot)
    {
        var changes = new List<ListingChange>();
        // Built only for full snapshots. It uses the same case-insensitive comparer as the cache,
        // so removal matching agrees with cache keys.
        var activeSymbols = isFullSnapshot
            ? new HashSet<string>(listings.Select(l => l.Symbol.Value), StringComparer.OrdinalIgnoreCase)
            : null;

        lock (cacheGate)
        {
            foreach (var listing in listings)
            {
                var key = listing.Symbol.Value;
                if (cache.TryGetValue(key, out var existing))
                {
                    // A status change takes precedence over a schedule change. If both status and
                    // schedule match, the cached entry, including its FirstSeenLiveAt, is kept and
                    // nothing is emitted. Example: a cached Upcoming entry arriving as Live yields
                    // StatusChanged with previous status Upcoming. Its FirstSeenLiveAt becomes the
                    // current UTC time if the cached entry had none, replacing the listTime value
                    // set by ToListing.
                    if (existing.Status != listing.Status)
                    {
                        var promoted = listing.Status == ListingStatus.Live && existing.FirstSeenLiveAt is null
                            ? listing with { FirstSeenLiveAt = DateTime.UtcNow }
                            : listing;
                        cache[key] = promoted;
                        changes.Add(new ListingChange(ListingChangeKind.StatusChanged, promoted, existing.Status));
                    }
                    else if (existing.ScheduledLaunchAt != listing.ScheduledLaunchAt)
                    {
                        cache[key] = listing;
                        changes.Add(new ListingChange(ListingChangeKind.ScheduleChanged, listing));
                    }
                }
                else
                {
                    // A new symbol is reported Added. A Live one without FirstSeenLiveAt is
                    // stamped now, but Live listings from ToListing with a parsed listTime already
                    // carry that time.
                    var added = listing.Status == ListingStatus.Live && listing.FirstSeenLiveAt is null
                        ? listing with { FirstSeenLiveAt = DateTime.UtcNow }
                        : listing;
                    cache[key] = added;
                    changes.Add(new ListingChange(ListingChangeKind.Added, added));
                }
            }

            if (isFullSnapshot && activeSymbols is not null)
            {
                // Keys are copied with ToList so entries can be removed while iterating. A Live
                // instrument that ages past ListingHorizon is filtered out by ToListing, so it is
                // absent from the snapshot and reported Removed here.
                foreach (var removedSymbol in cache.Keys.Where(symbol => !activeSymbols.Contains(symbol)).ToList())
                {
                    var removed = cache[removedSymbol];
                    cache.Remove(removedSymbol);
                    changes.Add(new ListingChange(ListingChangeKind.Removed, removed, removed.Status));
                }
            }
        }

        // Changes are published after the lock is released, so subscriber callbacks never run
        // while cacheGate is held.
        foreach (var change in changes)
        {
            changeSubject.OnNext(change);
        }
    }

    private async Task<IReadOnlyList<Listing>> FetchOnceAsync(CancellationToken cancellationToken)
    {
        var url = $"{OkxRestEndpoints.Instruments}?instType={instType}";
        using var response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // A non-success HTTP status throws before the body is read.
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<OkxResponse<OkxInstrumentTickDto>>(payload);
        // An error envelope throws instead of giving an empty list, so a poll that hits it leaves
        // the cache untouched rather than reporting every cached listing as Removed.
        if (envelope is null || envelope.Code != OkxConstants.SuccessCode || envelope.Data is null)
        {
            logger.LogWarning("OKX {InstType} /public/instruments 返回异常 code={Code} msg={Msg}", instType, envelope?.Code, envelope?.Msg);
            throw new InvalidOperationException($"OKX {instType} /public/instruments returned code={envelope?.Code}");
        }

        var list = new List<Listing>(envelope.Data.Count);
        foreach (var tick in envelope.Data)
        {
            var listing = ToListing(tick);
            if (listing is not null)
            {
                list.Add(listing);
            }
        }

        return list;
    }

    private Listing? ToListing(OkxInstrumentTickDto tick)
    {
        if (string.IsNullOrEmpty(tick.InstId))
        {
            return null;
        }

        if (!TryMapStatus(tick.State, out var status))
        {
            return null;
        }

        var scheduled = ParseListTimeMs(tick.ListTime);
        // Live instruments listed more than 30 days ago are dropped. For example, a listTime 45
        // days back gives a difference of 45 days, which is over ListingHorizon, so the instrument
        // is skipped. Upcoming and Delisted instruments are kept whatever their time.
        if (status == ListingStatus.Live && scheduled is not null && DateTime.UtcNow - scheduled.Value > ListingHorizon)
        {
            return null;
        }

        var (baseSymbol, quoteSymbol) = ResolveBaseQuote(tick);
        // Only Live listings take listTime as their first-seen-live time. Upcoming and Delisted
        // ones get null.
        var firstSeenLiveAt = status == ListingStatus.Live ? scheduled : null;
        return new Listing(
            ExchangeId,
            new Symbol(tick.InstId),
            MarketType,
            baseSymbol,
            quoteSymbol,
            status,
            ListingSource.OfficialExchangeApi,
            scheduled,
            firstSeenLiveAt,
            DateTime.UtcNow);
    }

    private static bool TryMapStatus(string? raw, out ListingStatus status)
    {
        switch (raw)
        {
            case OkxConstants.InstrumentStateLive:
                status = ListingStatus.Live;
                return true;
            case OkxConstants.InstrumentStatePreOpen:
                status = ListingStatus.Upcoming;
                return true;
            case OkxConstants.InstrumentStateSuspended:
                status = ListingStatus.Delisted;
                return true;
            default:
                // Unknown or null states are rejected. The Upcoming value here is only there to
                // satisfy the out parameter.
                status = ListingStatus.Upcoming;
                return false;
        }
    }

    private static (string Base, string Quote) ResolveBaseQuote(OkxInstrumentTickDto tick)
    {
        // Explicit currencies win. Otherwise the instrument id is split on dashes: for example,
        // "BTC-USDT-SWAP" gives base "BTC" and quote "USDT". An id without a dash falls through to
        // an empty base and the settle currency, or empty, as quote.
        if (!string.IsNullOrEmpty(tick.BaseCcy) && !string.IsNullOrEmpty(tick.QuoteCcy))
        {
            return (tick.BaseCcy, tick.QuoteCcy);
        }

        if (!string.IsNullOrEmpty(tick.InstId))
        {
            var parts = tick.InstId.Split('-');
            if (parts.Length >= 2)
            {
                return (parts[0], parts[1]);
            }
        }

        return (string.Empty, tick.SettleCcy ?? string.Empty);
    }

    private static DateTime? ParseListTimeMs(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // Text that is not an integer yields null instead of throwing, so a bad listTime only
        // drops the schedule, not the listing.
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms))
        {
            return null;
        }

        // Zero or negative milliseconds are treated as no time. Other values are read as Unix
        // epoch milliseconds in UTC.
        return ms <= 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
    }

    public void Dispose()
    {
        // A repeated Dispose returns here, so the subject is completed and disposed only once.
        if (disposed)
        {
            return;
        }

        disposed = true;
        // The timer and subscription are stopped first so no new refreshes or messages begin.
        // Pending fetches are cancelled next, and the stream is completed last.
        restTimer?.Dispose();
        subscription?.Dispose();
        heartbeatCancellation.Cancel();
        heartbeatCancellation.Dispose();
        changeSubject.OnCompleted();
        changeSubject.Dispose();
    }
}
