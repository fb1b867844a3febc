/*
 * Polls the MEXC futures contract list over HTTP, turns each contract into a Listing, keeps them
 * in a symbol-keyed cache and pushes the differences to subscribers through an observable stream.
 * GetCurrentAsync does the first fetch, seeds the cache and, on its first call, starts a periodic
 * refresh timer. Each tick fetches again, and ApplyState compares the result with the cache to
 * emit Added, StatusChanged, ScheduleChanged and Removed events. Upcoming contracts also get a
 * one-shot launch timer that promotes them to Live at their opening time. The cache is guarded by
 * one lock, events are raised outside it, and Dispose stops the timers, cancels fetches and
 * completes the stream.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using System.Reactive.Subjects;

namespace TradeSystem.Services.Mexc.Listings;

/// <summary>
/// Источник листингов MEXC Futures (контрактов): периодически опрашивает список
/// контрактов и публикует изменения.
/// </summary>
public sealed class MexcFuturesListingAnnouncementSource : TradeSystem.Abstractions.Listings.IListingAnnouncementSource, IDisposable
{
    /// <summary>
    /// Used as both due time and period of the refresh timer, so the first refresh comes one minute
    /// after the first GetCurrentAsync.
    /// </summary>
    private static readonly TimeSpan RefreshPeriod = TimeSpan.FromMinutes(1);
    /// <summary>
    /// ToListing drops Live contracts whose opening or creation moment lies further back than this;
    /// one opened 31 days ago is skipped, one opened 29 days ago is kept.
    /// </summary>
    private static readonly TimeSpan MaxScheduledHorizon = TimeSpan.FromDays(30);

    private readonly HttpClient _http;
    private readonly ILogger<MexcFuturesListingAnnouncementSource> _logger;
    private readonly Subject<ListingChange> _changes = new();
    /// <summary>
    /// Lookup ignores case, so symbols differing only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, Listing> _listings = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// A concurrent map because it is touched both under _lock in ApplyState and outside it in
    /// GetCurrentAsync and PromoteToLive.
    /// </summary>
    private readonly ConcurrentDictionary<string, Timer> _launchTimers = new();
    private Timer? _refreshTimer;
    /// <summary>
    /// Set by the first GetCurrentAsync, so later calls reseed the cache without starting a second
    /// refresh timer.
    /// </summary>
    private bool _started;
    private bool _disposed;

    public MexcFuturesListingAnnouncementSource(HttpClient httpClient, ILogger<MexcFuturesListingAnnouncementSource> logger)
    {
        _http = httpClient;
        _logger = logger;
    }

    public string ExchangeId => ExchangeIds.Mexc;
    public MarketType MarketType => MarketType.Futures;
    public bool SupportsUpcoming => true;
    public IObservable<ListingChange> Changes => _changes;

    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        // Fetch errors reach the caller here, unlike the timer path, which logs them.
        var scheduled = await FetchAsync(cancellationToken).ConfigureAwait(false);
        lock (_lock)
        {
            // The cache is replaced wholesale and no change events are raised for this snapshot;
            // later refreshes compare against it.
            _listings.Clear();
            foreach (var listing in scheduled)
                _listings[listing.Symbol.Value] = listing;
        }
        foreach (var listing in scheduled)
            if (listing.Status == ListingStatus.Upcoming && listing.ScheduledLaunchAt.HasValue)
                AttachLaunchTimer(listing);
        if (!_started)
        {
            _started = true;
            _refreshTimer = new Timer(RefreshState, null, RefreshPeriod, RefreshPeriod);
            _logger.LogInformation(AppLog.L503008, (int)RefreshPeriod.TotalSeconds);
        }
        return scheduled;
    }

    private void RefreshState(object? _)
    {
        // A tick already queued when Dispose ran can still arrive, so it is dropped here.
        if (_disposed)
            return;
        // Timer callbacks cannot await, so the task is discarded; RefreshAsync catches its own
        // exceptions.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            var scheduled = await FetchAsync(_cts.Token).ConfigureAwait(false);
            ApplyState(scheduled);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // An HTTP error, bad JSON or missing data ends up here, leaving the cache as it was
            // until the next tick retries.
            _logger.LogWarning(exception, AppLog.L503009);
        }
    }

    private void ApplyState(IReadOnlyList<Listing> current)
    {
        var changes = new List<ListingChange>();
        // Uses the same case-insensitive comparer as the cache, so the removal pass matches keys
        // the same way.
        var currentKeys = new HashSet<string>(current.Select(listing => listing.Symbol.Value), StringComparer.OrdinalIgnoreCase);
        lock (_lock)
        {
            foreach (var listing in current)
            {
                var key = listing.Symbol.Value;
                if (_listings.TryGetValue(key, out var old))
                {
                    // A status change wins: if status and schedule both change, only StatusChanged
                    // is emitted and the new listing replaces the entry.
                    if (old.Status != listing.Status)
                    {
                        // When an Upcoming entry turns Live, the fetched anchor time is replaced
                        // with the current time; if the old entry already had a FirstSeenLiveAt,
                        // the fetched listing is kept as it is.
                        var enriched = listing.Status == ListingStatus.Live && old.FirstSeenLiveAt is null
                            ? listing with { FirstSeenLiveAt = DateTime.UtcNow }
                            : listing;
                        _listings[key] = enriched;
                        changes.Add(new ListingChange(ListingChangeKind.StatusChanged, enriched, old.Status));
                        // Вышел из Upcoming — таймер запуска больше не нужен.
                        if (enriched.Status != ListingStatus.Upcoming)
                            DetachLaunchTimer(key);
                    }
                    else if (old.ScheduledLaunchAt != listing.ScheduledLaunchAt)
                    {
                        _listings[key] = listing;
                        changes.Add(new ListingChange(ListingChangeKind.ScheduleChanged, listing, null));
                        // Обновилось время — перепланируем запуск.
                        if (listing.Status == ListingStatus.Upcoming)
                            AttachLaunchTimer(listing);
                    }
                }
                else
                {
                    // A new Live entry is stamped with the current time only when ToListing found
                    // neither an opening nor a creation time.
                    var added = listing.Status == ListingStatus.Live && listing.FirstSeenLiveAt is null
                        ? listing with { FirstSeenLiveAt = DateTime.UtcNow }
                        : listing;
                    _listings[key] = added;
                    changes.Add(new ListingChange(ListingChangeKind.Added, added, null));
                    if (added.Status == ListingStatus.Upcoming)
                        AttachLaunchTimer(added);
                }
            }

            // Keys are copied with ToList before removal so the dictionary is not changed while it
            // is enumerated.
            foreach (var key in _listings.Keys.Where(key => !currentKeys.Contains(key)).ToList())
            {
                var removed = _listings[key];
                _listings.Remove(key);
                // The last known status is passed as the previous status of the removed entry.
                changes.Add(new ListingChange(ListingChangeKind.Removed, removed, removed.Status));
                DetachLaunchTimer(key);
            }
        }

        // Events go out after the lock is released, in fetched-list order followed by removals.
        foreach (var change in changes)
            _changes.OnNext(change);
    }

    /// <summary>Планирует таймер на момент запуска: в этот момент Upcoming контракт
    /// переводится в Live, не дожидаясь следующего рефреша.</summary>
    private void AttachLaunchTimer(Listing listing)
    {
        if (listing.ScheduledLaunchAt is not { } launchAt)
            return;

        var key = listing.Symbol.Value;
        // Drops any earlier timer so each symbol holds at most one.
        DetachLaunchTimer(key);

        // A launch time already passed is clamped to zero and fires at once; one five days ahead
        // gives a wait of about five days, under the 20-day limit, so the timer is armed.
        var wait = launchAt - DateTime.UtcNow;
        if (wait < TimeSpan.Zero)
            wait = TimeSpan.Zero;

        // Слишком далёкий запуск: таймер не выставляем, рефреш подберёт позже.
        if (wait > TimeSpan.FromDays(20))
        {
            _logger.LogDebug(AppLog.L503010, key);
            return;
        }

        // An infinite period makes the timer fire once.
        var timer = new Timer(
            _ => PromoteToLive(key),
            null,
            wait,
            System.Threading.Timeout.InfiniteTimeSpan);
        _launchTimers[key] = timer;
        _logger.LogInformation(AppLog.L503011, key, wait);
    }

    private void DetachLaunchTimer(string symbol)
    {
        // Detaching a symbol that has no timer does nothing.
        if (_launchTimers.TryRemove(symbol, out var timer))
            timer.Dispose();
    }

    private void PromoteToLive(string symbol)
    {
        // A launch timer can fire after Dispose has begun; nothing is published then.
        if (_disposed)
            return;

        ListingChange? change = null;
        lock (_lock)
        {
            // The timer can fire after a refresh has already moved the symbol out of Upcoming or
            // removed it. The status check stops a second StatusChanged event in that case.
            if (_listings.TryGetValue(symbol, out var listing)
                && listing.Status == ListingStatus.Upcoming)
            {
                // ScheduledLaunchAt is kept, while both timestamps take the promotion moment.
                var promoted = listing with
                {
                    Status = ListingStatus.Live,
                    FirstSeenLiveAt = DateTime.UtcNow,
                    ObservedAt = DateTime.UtcNow
                };
                _listings[symbol] = promoted;
                change = new ListingChange(ListingChangeKind.StatusChanged, promoted, ListingStatus.Upcoming);
            }
        }

        if (change is not null)
        {
            _logger.LogInformation(AppLog.L503012, symbol);
            _changes.OnNext(change);
        }

        // Runs whether or not promotion happened, ending this timer's one-shot lifetime.
        DetachLaunchTimer(symbol);
    }

    private async Task<IReadOnlyList<Listing>> FetchAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(AppConstants.MexcContractListApi, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here and travels to RefreshAsync or the GetCurrentAsync
        // caller.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Malformed JSON throws JsonException, handled the same way as HTTP failures.
        var model = JsonSerializer.Deserialize<MexcContractListModel>(json);

        // A missing or null data array is raised to the caller, so the cache is left as it was.
        if (model?.Data is null)
        {
            _logger.LogWarning(AppLog.L503013);
            throw new InvalidOperationException(AppLog.L503013);
        }

        var listings = new List<Listing>();
        // One timestamp for the whole batch, so every entry is compared against the same moment
        // and shares its ObservedAt.
        var now = DateTime.UtcNow;
        foreach (var data in model.Data)
            if (ToListing(data, now) is { } listing)
                listings.Add(listing);
        return listings;
    }

    private Listing? ToListing(MexcContractData data, DateTime now)
    {
        // Entries without a symbol cannot be keyed and are skipped.
        if (string.IsNullOrEmpty(data.Symbol))
            return null;

        // Берём только контракты в состоянии 0, остальные пропускаем.
        if (data.State != 0)
            return null;

        // Предстоящий запуск = будущий OpeningTime.
        var scheduled = data.OpeningTime > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(data.OpeningTime).UtcDateTime
            : (DateTime?)null;
        // An OpeningTime after now marks the contract Upcoming; an OpeningTime of zero or already
        // passed falls through to the Live branch.
        if (scheduled is { } launchAt && launchAt > now)
        {
            // Upcoming listings carry the launch time and no FirstSeenLiveAt yet.
            return new Listing(
                ExchangeId: ExchangeId,
                Symbol: new Symbol(data.Symbol),
                MarketType: MarketType.Futures,
                BaseAsset: data.BaseCoin ?? string.Empty,
                QuoteAsset: data.QuoteCoin ?? string.Empty,
                Status: ListingStatus.Upcoming,
                Source: ListingSource.OfficialExchangeApi,
                ScheduledLaunchAt: launchAt,
                FirstSeenLiveAt: null,
                ObservedAt: now);
        }

        // Иначе контракт уже торгуется: момент открытия (или создания) используем
        // как FirstSeenLiveAt. Открывшиеся дольше 30 дней назад в список не берём.
        var anchor = scheduled ?? (data.CreateTime > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(data.CreateTime).UtcDateTime
            : (DateTime?)null);
        // With both times zero the anchor is null and the contract is always kept; with an anchor
        // 31 days back, now minus anchor exceeds 30 days and it is skipped.
        if (anchor is not null && now - anchor > MaxScheduledHorizon)
            return null;

        // The past opening time, or null, stays as ScheduledLaunchAt.
        return new Listing(
            ExchangeId: ExchangeId,
            Symbol: new Symbol(data.Symbol),
            MarketType: MarketType.Futures,
            BaseAsset: data.BaseCoin ?? string.Empty,
            QuoteAsset: data.QuoteCoin ?? string.Empty,
            Status: ListingStatus.Live,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: scheduled,
            FirstSeenLiveAt: anchor,
            ObservedAt: now);
    }

    public void Dispose()
    {
        // A second Dispose call returns here.
        if (_disposed)
            return;
        _disposed = true;
        // The refresh timer is null if GetCurrentAsync never ran.
        _refreshTimer?.Dispose();
        foreach (var timer in _launchTimers.Values)
            timer.Dispose();
        _launchTimers.Clear();
        // Cancel comes before Dispose so a running fetch sees the token cancelled.
        _cts.Cancel();
        _cts.Dispose();
        // Subscribers get completion before the subject is disposed.
        _changes.OnCompleted();
        _changes.Dispose();
    }
}
