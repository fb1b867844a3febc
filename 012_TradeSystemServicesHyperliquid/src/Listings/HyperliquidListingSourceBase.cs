/*
 * Tracks Hyperliquid listings for one market type by polling the shared catalog and working out
 * when each symbol started trading. The first GetCurrentAsync call queues every catalog market for
 * launch-date resolution and starts a one-minute timer; each later tick re-queues unseen symbols
 * and then runs the delisting pass. A single background worker drains the queue one market at a
 * time, storing each result in _launchAt and publishing an Added change for launches inside the
 * 30-day window. All reads and writes of _known happen under _sync, and changes are pushed to
 * subscribers only after that lock is released. Dispose stops the timer, cancels the worker and
 * completes the change stream.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.Hyperliquid.Common;

namespace TradeSystem.Services.Hyperliquid.Listings;

/// <summary>
/// Общий источник листингов Hyperliquid. Каталог рынков опрашивается по REST раз в
/// <see cref="RestPollInterval"/> через общий мета-кэш <see cref="HyperliquidCatalog"/>.
/// Для каждого ещё не известного символа дата запуска определяется в фоновой очереди
/// по первой дневной и первой часовой свече <c>candleSnapshot</c>; листинг, запущенный
/// в пределах <see cref="LiveListingWindow"/>, публикуется как новый.
///
/// Символ, пропавший из каталога, помечается со статусом <see cref="ListingStatus.Delisted"/>;
/// записи о делистинге удаляются через <c>DelistedWindow</c>.
/// </summary>
public abstract class HyperliquidListingSourceBase : IListingAnnouncementSource, IDisposable
{
    /// <summary>
    /// Keep CatalogMaxAge below this interval: with 50 s against 60 s, the cached catalog from the
    /// previous tick is already stale, so each tick fetches it again.
    /// </summary>
    protected static readonly TimeSpan RestPollInterval = TimeSpan.FromMinutes(1);
    protected static readonly TimeSpan LiveListingWindow = TimeSpan.FromDays(30);
    private const int DailyWindowDays = 31;
    /// <summary>
    /// Delisted entries stay in _known this long after ObservedAt before they expire with a Removed
    /// change.
    /// </summary>
    private static readonly TimeSpan DelistedWindow = TimeSpan.FromDays(30);
    private static readonly TimeSpan CatalogMaxAge = TimeSpan.FromSeconds(50);

    private readonly Subject<ListingChange> _changes = new();
    /// <summary>
    /// Holds the listings reported to subscribers; it is only touched under _sync.
    /// </summary>
    private readonly Dictionary<string, Listing> _known = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the resolved launch date for each symbol. A null value means trading began before the
    /// window, or no candles existed at first sight. Any entry, null included, stops the symbol
    /// from being queued again.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime?> _launchAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marks symbols that are queued or still resolving, so a symbol is never queued twice; the
    /// byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _resolving = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// FirstSnapshot records whether the market came from the initial GetCurrentAsync catalog,
    /// which changes how a market with no candles is dated.
    /// </summary>
    private readonly ConcurrentQueue<(HyperliquidMarket Market, bool FirstSnapshot)> _resolveQueue = new();
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cts = new();

    private readonly HyperliquidInfoClient _client;
    private readonly HyperliquidCatalog _catalog;
    protected readonly ILogger Logger;
    private Task? _resolveWorker;
    private System.Threading.Timer? _restTimer;
    private bool _backgroundStarted;
    private bool _disposed;

    protected HyperliquidListingSourceBase(HyperliquidInfoClient client,
        HyperliquidCatalog catalog, ILogger logger)
    {
        _client = client;
        _catalog = catalog;
        Logger = logger;
    }

    public string ExchangeId => "Hyperliquid";
    public abstract MarketType MarketType { get; }
    /// <summary>
    /// Запланированные листинги не отслеживаются: новый рынок обнаруживается только
    /// после его появления в каталоге.
    /// </summary>
    public bool SupportsUpcoming => false;
    /// <summary>Listing changes observed while running: fresh live listings (started within
    /// <see cref="LiveListingWindow"/>), delistings and expired entries.</summary>
    public IObservable<ListingChange> Changes => _changes;

    protected string MarketLabel => HyperliquidCatalog.Label(MarketType);

    // ---------------- initial snapshot & background start ----------------

    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        // Каталог из кэша старше CatalogMaxAge запрашивается заново.
        var mm = await _catalog.GetAsync(MarketType, cancellationToken, CatalogMaxAge).ConfigureAwait(false);
        // The copy is taken before this call queues anything, so it holds only listings already
        // found by earlier resolution or polling.
        List<Listing> current;
        lock (_sync) current = _known.Values.ToList();
        // Символы снимка уже существуют: сообщения не генерируются, а даты запуска
        // определяются в фоне.
        bool firstSnapshot = !_backgroundStarted;
        // Markets with a higher UniverseIndex are queued first, so the worker resolves them first.
        foreach (var market in mm.Markets.OrderByDescending(m => m.UniverseIndex))
            QueueLaunchResolve(market, firstSnapshot);

        if (!_backgroundStarted)
        {
            _backgroundStarted = true;
            // The first tick comes one interval after start, so the first delisting pass runs
            // about a minute after the initial snapshot.
            _restTimer = new System.Threading.Timer(OnRestTimer, null, RestPollInterval, RestPollInterval);
            Logger.LogInformation(
                "[Service] [Hyperliquid] [Listings] [{Market}] REST polling started ({Interval}s), символов в каталоге {Count}",
                MarketLabel, (int)RestPollInterval.TotalSeconds, mm.Markets.Count);
        }
        return current;
    }

    private void OnRestTimer(object? state)
    {
        if (_disposed) return;
        // The task is discarded on purpose: RestPollOnceAsync catches every exception itself, so
        // nothing goes unobserved.
        _ = RestPollOnceAsync();
    }

    private async Task RestPollOnceAsync()
    {
        try
        {
            var snapshot = await _catalog.GetAsync(MarketType, _cts.Token, CatalogMaxAge).ConfigureAwait(false);
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var market in snapshot.Markets.OrderByDescending(m => m.UniverseIndex))
            {
                present.Add(market.Symbol);
                QueueLaunchResolve(market, firstSnapshot: false);
            }
            // Removals run only after the full catalog has been read into present; a failed fetch
            // throws first and skips them, so a catalog error never marks symbols as delisted.
            ApplyRemovals(present);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [Hyperliquid] [Listings] [{Market}] REST polling failure", MarketLabel);
        }
    }

    // ---------------- даты запуска ----------------

    private void QueueLaunchResolve(HyperliquidMarket market, bool firstSnapshot)
    {
        // A resolved symbol is skipped for good, unless a removal path later deletes its _launchAt
        // entry.
        if (_launchAt.ContainsKey(market.Symbol)) return;
        // TryAdd fails while the symbol is still waiting or resolving, which keeps duplicates out
        // of the queue across overlapping polls.
        if (!_resolving.TryAdd(market.Symbol, 0)) return;
        _resolveQueue.Enqueue((market, firstSnapshot));
        EnsureResolveWorker();
    }

    /// <summary>Запускает фоновую обработку очереди, если она ещё не идёт.</summary>
    private void EnsureResolveWorker()
    {
        lock (_sync)
        {
            // Only one worker runs at a time; a finished worker is replaced by a new one that
            // drains whatever is queued.
            if (_resolveWorker is { IsCompleted: false }) return;
            _resolveWorker = Task.Run(() => ResolveWorkerAsync(_cts.Token));
        }
    }

    private async Task ResolveWorkerAsync(CancellationToken ct)
    {
        var resolved = 0;
        while (!ct.IsCancellationRequested && _resolveQueue.TryDequeue(out var item))
        {
            var market = item.Market;
            try
            {
                var launchAt = await ResolveLaunchAtAsync(market, item.FirstSnapshot, ct).ConfigureAwait(false);
                _launchAt[market.Symbol] = launchAt;
                // Example: a launch 30.5 days ago passes the looser 31-day check in
                // ResolveLaunchAtAsync but fails here, so the date is stored without a listing
                // being added.
                if (launchAt is { } at && DateTime.UtcNow - at <= LiveListingWindow)
                    AddLive(market, at);
                resolved++;
                if (resolved % 50 == 0 || _resolveQueue.IsEmpty)
                    Logger.LogInformation(
                        "[Service] [Hyperliquid] [Listings] [{Market}] Даты запуска: разрешено {Resolved}, в очереди {Queued}",
                        MarketLabel, resolved, _resolveQueue.Count);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Because _launchAt is left unset and the finally block clears _resolving, the
                // next catalog poll queues the symbol again.
                Logger.LogWarning(ex,
                    "[Service] [Hyperliquid] [Listings] [{Market}] Не удалось определить дату запуска {Symbol} — повторим на следующем опросе",
                    MarketLabel, market.Symbol);
            }
            finally
            {
                _resolving.TryRemove(market.Symbol, out _);
            }
        }
    }

    /// <summary>
    /// Дата запуска — открытие первой часовой свечи в день первой дневной свечи
    /// (<c>candleSnapshot</c> с низким приоритетом). <c>null</c>, если торговля началась
    /// раньше <see cref="LiveListingWindow"/>.
    /// </summary>
    private async Task<DateTime?> ResolveLaunchAtAsync(HyperliquidMarket market, bool seenInFirstSnapshot,
        CancellationToken ct)
    {
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        const long dayMs = 24L * 60 * 60 * 1000;
        // Asks for daily candles from the Unix epoch up to now, so the earliest open marks the
        // first trading day.
        var dayOpens = await FetchCandleOpensAsync(market.Coin, "1d", 0L, nowMs, 730, ct).ConfigureAwait(false);
        if (dayOpens.Count == 0)
            // Свечей нет: рынок из первого снимка остаётся без даты, новый получает текущее время.
            return seenInFirstSnapshot ? null : DateTime.UtcNow;
        var firstDay = dayOpens.Min(); // день начала торговли
        // One extra day covers the whole first day. Example: a first daily open 31.5 days ago
        // exceeds 30 + 1 days and returns null without the hourly request.
        if (nowMs - firstDay > LiveListingWindow.TotalMilliseconds + dayMs)
            return null; // торговля началась раньше окна — часовые свечи не запрашиваются
        // Asks only for the 24 hourly candles of the first trading day; if none come back, the
        // daily open is used as the launch time.
        var hourOpens = await FetchCandleOpensAsync(market.Coin, "1h", firstDay, firstDay + dayMs, 24, ct)
            .ConfigureAwait(false);
        var firstHour = hourOpens.Count > 0 ? hourOpens.Min() : firstDay;
        return DateTimeOffset.FromUnixTimeMilliseconds(firstHour).UtcDateTime;
    }

    /// <summary>Fetches the distinct candle open timestamps (ms UTC) for one coin/interval over a range.</summary>
    private async Task<List<long>> FetchCandleOpensAsync(string coin, string interval, long startMs, long endMs,
        int expectedCount, CancellationToken ct)
    {
        // The triple-dollar raw string makes single and double braces literal JSON. Serializing
        // the coin adds the quotes and escaping that a plain interpolated name would not.
        var body = $$$"""{"type":"candleSnapshot","req":{"coin":{{{JsonSerializer.Serialize(coin)}}},"interval":"{{{interval}}}","startTime":{{{startMs}}},"endTime":{{{endMs}}}}}""";
        // The second argument grows with the expected candle count: 730 daily candles give 20 + 12
        // + 1 = 33, and 24 hourly candles give 20 + 0 + 1 = 21.
        var json = await _client.PostAsync(body, 20 + expectedCount / 60 + 1, HyperliquidRestPriority.Low, ct)
            .ConfigureAwait(false);
        var opens = new List<long>();
        using var doc = JsonDocument.Parse(json);
        // A response that is not an array yields an empty list, which the caller treats as having
        // no candles.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return opens;
        foreach (var candle in doc.RootElement.EnumerateArray())
        {
            var t = HyperliquidJson.ReadInt64(candle, "t");
            // Candles without a positive "t" value are dropped, so they cannot become the earliest
            // open.
            if (t > 0) opens.Add(t);
        }
        return opens;
    }

    private void AddLive(HyperliquidMarket market, DateTime launchAt)
    {
        var listing = new Listing(
            ExchangeId: ExchangeId,
            Symbol: new Symbol(market.Symbol),
            MarketType: MarketType,
            BaseAsset: market.BaseAsset,
            QuoteAsset: market.QuoteAsset,
            Status: ListingStatus.Live,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: launchAt,
            FirstSeenLiveAt: launchAt,
            ObservedAt: DateTime.UtcNow);

        lock (_sync)
        {
            // A symbol that is already known is left unchanged and no second Added change is sent.
            if (_known.ContainsKey(market.Symbol)) return;
            _known[market.Symbol] = listing;
        }
        Logger.LogInformation("[Service] [Hyperliquid] [Listings] [{Market}] Live {Symbol} (запуск {LaunchAt:u})",
            MarketLabel, market.Symbol, launchAt);
        // The change is pushed after the lock is released, so subscriber code never runs while
        // holding _sync.
        _changes.OnNext(new ListingChange(ListingChangeKind.Added, listing));
    }

    // ---------------- делистинг ----------------

    private void ApplyRemovals(HashSet<string> present)
    {
        var emit = new List<ListingChange>();
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            // Keys are copied first because the loop removes and replaces dictionary entries.
            foreach (var symbol in _known.Keys.ToList())
            {
                var entry = _known[symbol];
                // Delisted entries are kept for DelistedWindow after ObservedAt, then removed with
                // a Removed change that carries the old entry.
                if (entry.Status == ListingStatus.Delisted)
                {
                    if (now - entry.ObservedAt > DelistedWindow)
                    {
                        _known.Remove(symbol);
                        // Clearing the launch date lets the symbol be resolved again if it later
                        // comes back to the catalog.
                        _launchAt.TryRemove(symbol, out _);
                        emit.Add(new ListingChange(ListingChangeKind.Removed, entry, entry.Status));
                    }
                }
                else if (!present.Contains(symbol))
                {
                    // The ObservedAt stamp set here starts the DelistedWindow countdown checked in
                    // the branch above.
                    var delisted = entry with { Status = ListingStatus.Delisted, ObservedAt = now };
                    _known[symbol] = delisted;
                    emit.Add(new ListingChange(ListingChangeKind.StatusChanged, delisted, entry.Status));
                }
                else if (entry.FirstSeenLiveAt is { } firstSeen && now - firstSeen > LiveListingWindow)
                {
                    // This entry ages out while still trading. Its _launchAt entry is kept, so it
                    // is not re-resolved; if it later leaves the catalog, the second loop reports
                    // it as a delisting.
                    _known.Remove(symbol);
                    emit.Add(new ListingChange(ListingChangeKind.Removed, entry, entry.Status));
                }
            }
            // Символ с уже определённой датой запуска, которого нет ни в каталоге, ни среди
            // известных листингов, записывается как делистинг.
            foreach (var symbol in _launchAt.Keys.ToList())
            {
                // This catches symbols that were resolved but never tracked, such as those
                // launched outside the window, once they leave the catalogue. They are reported as
                // Added with Delisted status.
                if (!present.Contains(symbol) && !_known.ContainsKey(symbol))
                {
                    // Дата запуска символа ещё определяется — пропускаем до следующего опроса.
                    if (!_resolving.IsEmpty && _resolving.ContainsKey(symbol)) continue;
                    // TryBuildDelisted always succeeds, so every symbol that passes the checks
                    // above is recorded and reported.
                    if (TryBuildDelisted(symbol, now, out var delisted))
                    {
                        _known[symbol] = delisted;
                        _launchAt.TryRemove(symbol, out _);
                        emit.Add(new ListingChange(ListingChangeKind.Added, delisted));
                    }
                }
            }
        }
        // Changes are collected under the lock and published afterwards, in loop order, so
        // subscribers run outside _sync.
        foreach (var change in emit)
        {
            Logger.LogInformation("[Service] [Hyperliquid] [Listings] [{Market}] {Kind} {Symbol} → {Status}",
                MarketLabel, change.Kind, change.Listing.Symbol.Value, change.Listing.Status);
            _changes.OnNext(change);
        }
    }

    private bool TryBuildDelisted(string symbol, DateTime now, out Listing listing)
    {
        const string quote = "USDC";
        // Example: "XYZUSDC" gives base "XYZ"; a symbol without the USDC suffix is used whole as
        // the base asset.
        var baseAsset = symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase)
            ? symbol[..^quote.Length]
            : symbol;
        listing = new Listing(
            ExchangeId: ExchangeId,
            Symbol: new Symbol(symbol),
            MarketType: MarketType,
            baseAsset,
            QuoteAsset: quote,
            Status: ListingStatus.Delisted,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: null,
            FirstSeenLiveAt: null,
            ObservedAt: now);
        return true;
    }

    // ---------------- lifetime ----------------

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer is stopped before cancellation, and OnRestTimer also checks _disposed, so no
        // new polls start during disposal.
        _restTimer?.Dispose();
        // Cancelling ends the resolve worker loop and any catalog or candle request that is still
        // running.
        _cts.Cancel();
        _cts.Dispose();
        _changes.OnCompleted();
        _changes.Dispose();
    }
}

/// <summary>Hyperliquid perpetual futures listings.</summary>
public sealed class HyperliquidPerpListingAnnouncementSource : HyperliquidListingSourceBase
{
    public HyperliquidPerpListingAnnouncementSource(HyperliquidInfoClient client,
        HyperliquidCatalog catalog, ILogger<HyperliquidPerpListingAnnouncementSource> logger)
        : base(client, catalog, logger)
    {
    }

    /// <summary>
    /// This value chooses which catalog GetAsync returns and the label used in log messages.
    /// </summary>
    public override MarketType MarketType => MarketType.Futures;
}

/// <summary>Hyperliquid spot listings.</summary>
public sealed class HyperliquidSpotListingAnnouncementSource : HyperliquidListingSourceBase
{
    public HyperliquidSpotListingAnnouncementSource(HyperliquidInfoClient client,
        HyperliquidCatalog catalog, ILogger<HyperliquidSpotListingAnnouncementSource> logger)
        : base(client, catalog, logger)
    {
    }

    /// <summary>
    /// Spot selects the spot catalog and its label; everything else is inherited unchanged.
    /// </summary>
    public override MarketType MarketType => MarketType.Spot;
}
