/*
 * Shares one exchange stream subscription among any number of Rx subscribers: one per symbol for
 * trades and order books, and one per symbol and time frame for candles. Each subscriber count is
 * kept under one lock. Subscribing finds or creates an entry, increments its count and attaches
 * the observer to the entry's Subject; disposing detaches and decrements, and the last subscriber
 * completes the Subject and drops the coordinator subscription. Entry creation resolves the symbol
 * through the catalog, possibly on a background task, and only then registers handlers with the
 * coordinator, so a Closed flag lets late resolutions clean up. Trade payloads pass a first-batch
 * freshness filter and an id dedup window, book payloads go to an assembler watched by a
 * resubscribe timer, and candle payloads go through a close tracker.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Hyperliquid.Common.Mapping;
using TradeSystem.Services.Hyperliquid.Streams;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData
{
    public sealed class HyperliquidMarketDataStreamService : IMarketDataStreamService
    {
        /// <summary>
        /// Per-symbol trade stream state. The counters are public fields rather than properties so
        /// they can be passed by ref to Interlocked and Volatile from both the payload callback and
        /// the diagnostics timer.
        /// </summary>
        private sealed class TradeStreamEntry
        {
            public Subject<Trade> Subject { get; }
            public IDisposable? WebSocketSubscription { get; set; }
            /// <summary>
            /// Number of attached observers; changed only inside the service's _sync lock by the
            /// subscribe and unsubscribe paths.
            /// </summary>
            public int SubscriberCount { get; set; }
            /// <summary>
            /// Set under _sync when the last subscriber leaves; a market resolution that finishes
            /// later sees it and disposes the coordinator subscription it just made instead of
            /// storing it.
            /// </summary>
            public bool Closed { get; set; }
            /// <summary>
            /// These counters only feed diagnostics logs and never change which trades are emitted.
            /// </summary>
            public int RawCount;
            public int EmitCount;
            /// <summary>
            /// Emit total at the previous diagnostics report, used to compute the per-interval
            /// delta; only the timer callback reads and writes it.
            /// </summary>
            public int EmitCountLastReport;
            public int DedupCount;
            public int HistorySkipped;
            /// <summary>
            /// Flipped by the first non-empty trades payload and never reset, so the freshness
            /// filter runs once per entry.
            /// </summary>
            public bool FirstBatchSeen { get; set; }
            public System.Threading.Timer? DiagTimer;

            public TradeStreamEntry(Subject<Trade> subject)
            {
                Subject = subject;
            }

            /// <summary>Запоминает id сделки; false — дубликат (уже эмитили).</summary>
            public bool TryRemember(long tradeId)
            {
                // Id 0 bypasses the dedup window and is always accepted, so trades without an id
                // are never dropped as duplicates.
                if (tradeId == 0)
                {
                    return true;
                }
                // The set and the queue together form a FIFO window of the most recent
                // TradeDedupCapacity ids; the lock keeps the two consistent with each other.
                lock (_seenIds)
                {
                    if (!_seenIds.Add(tradeId))
                    {
                        return false;
                    }
                    _seenOrder.Enqueue(tradeId);
                    // Eviction drops the oldest ids first: adding the 4097th distinct id dequeues
                    // the first one and removes it from the set, so an id can pass again once 4096
                    // newer ids have been remembered.
                    while (_seenOrder.Count > TradeDedupCapacity)
                    {
                        _seenIds.Remove(_seenOrder.Dequeue());
                    }
                    return true;
                }
            }
            /// <summary>
            /// Membership lookup for the dedup window; _seenOrder holds the same ids in arrival
            /// order so the oldest can be evicted.
            /// </summary>
            private readonly HashSet<long> _seenIds = new HashSet<long>();
            private readonly Queue<long> _seenOrder = new Queue<long>();
        }

        /// <summary>
        /// Per-symbol order book state: one Subject, and one assembler that consumes two
        /// coordinator streams, l2Book and bbo.
        /// </summary>
        private sealed class OrderBookStreamEntry
        {
            public Subject<OrderBookUpdate> Subject { get; }
            public HyperliquidOrderBookAssembler Assembler { get; }
            /// <summary>
            /// Both keys stay null until market resolution completes; the watchdog reads them under
            /// _sync and does nothing while either is null.
            /// </summary>
            public string? BookKey { get; set; }
            public string? BboKey { get; set; }
            public IDisposable? BookSubscription { get; set; }
            public IDisposable? BboSubscription { get; set; }
            public int SubscriberCount { get; set; }
            public bool Closed { get; set; }
            public System.Threading.Timer? Watchdog { get; set; }

            public OrderBookStreamEntry(Subject<OrderBookUpdate> subject, HyperliquidOrderBookAssembler assembler)
            {
                Subject = subject;
                Assembler = assembler;
            }
        }

        /// <summary>
        /// Candle stream state for one symbol and time frame, with the same subscriber counting and
        /// Closed handshake as the trade entry.
        /// </summary>
        private sealed class KlineStreamEntry
        {
            public Subject<Candle> Subject { get; }
            public IDisposable? WebSocketSubscription { get; set; }
            public int SubscriberCount { get; set; }
            public bool Closed { get; set; }

            public KlineStreamEntry(Subject<Candle> subject)
            {
                Subject = subject;
            }
        }

        /// <summary>
        /// Trade diagnostics period; divided by 1000 it is also the interval in seconds printed in
        /// the log line.
        /// </summary>
        private const int DiagReportIntervalMs = 30_000;
        /// <summary>
        /// The book watchdog ticks every 10 s and writes diagnostics on every third tick. It acts
        /// only after 30 s without an l2Book snapshot and resends subscriptions at most once per 60
        /// s.
        /// </summary>
        private const int OrderBookWatchdogIntervalMs = 10_000;
        private const int OrderBookSilenceThresholdMs = 30_000;
        private const int OrderBookWatchdogMinActionIntervalMs = 60_000;
        /// <summary>Окно "свежести" первого trades-пакета после подписки: более старые сделки
        /// этого пакета считаются историей и в поток не идут.</summary>
        private const int FirstTradesBatchFreshWindowMs = 5_000;
        /// <summary>Размер окна дедупа — recent trade id (перекрытие при переподключении /
        /// переходе между REST-историей и WS-стримом).</summary>
        private const int TradeDedupCapacity = 4096;

        private readonly IExchangeStreamCoordinator _coordinator;
        private readonly HyperliquidCatalog _catalog;
        private readonly IServerTimeSynchronizer? _timeSynchronizer;
        private readonly MarketType _marketType;
        private readonly string _marketLabel;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards the three dictionaries and each entry's SubscriberCount, Closed and subscription
        /// fields; FailEntry also takes it so OnError cannot interleave with the Subject being
        /// disposed.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Entries are added by the first subscriber to a key and removed when that key's
        /// subscriber count reaches zero.
        /// </summary>
        private readonly Dictionary<Symbol, TradeStreamEntry> _tradeStreams = new Dictionary<Symbol, TradeStreamEntry>();
        private readonly Dictionary<Symbol, OrderBookStreamEntry> _orderBookStreams = new Dictionary<Symbol, OrderBookStreamEntry>();
        private readonly Dictionary<(Symbol, ChartTimeFrame), KlineStreamEntry> _klineStreams = new Dictionary<(Symbol, ChartTimeFrame), KlineStreamEntry>();

        public HyperliquidMarketDataStreamService(
            IExchangeStreamCoordinator coordinator,
            HyperliquidCatalog catalog,
            MarketType marketType,
            ILogger logger,
            IServerTimeSynchronizer? timeSynchronizer = null)
        {
            _coordinator = coordinator;
            _catalog = catalog;
            _marketType = marketType;
            // Computed once; it tags every log line and error message and is passed to the book
            // assembler.
            _marketLabel = HyperliquidCatalog.Label(marketType);
            _logger = logger;
            _timeSynchronizer = timeSynchronizer;
            _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] MarketDataStreamService initialized (coordinator-based)", _marketLabel);
        }

        /// <summary>
        /// Prefers the synchronizer's timestamp when one was supplied, otherwise local UTC Unix
        /// milliseconds; all freshness cutoffs and candle clocks go through here.
        /// </summary>
        private long NowMs() => _timeSynchronizer?.GetTimestamp() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Разрешает символ в нативную метаданные — синхронно из кэша каталога, иначе
        /// асинхронно через каталог. Если рынок не найден или каталог недоступен —
        /// вызывается <paramref name="onMissing"/> с причиной.
        /// </summary>
        private void ResolveMarket(Symbol symbol, Action<HyperliquidMarket> onResolved, Action<string> onMissing)
        {
            // Cache hit: onResolved runs synchronously on the caller's thread, which from the
            // Create*Entry methods means inside the _sync lock; Monitor locks are re-entrant, so
            // the nested lock in the callbacks does not deadlock.
            var cached = _catalog.TryResolve(symbol, _marketType);
            if (cached != null)
            {
                onResolved(cached);
                return;
            }

            // Cache miss: resolution runs on an unawaited thread-pool task, so the entry is
            // returned and observers attach before any coordinator subscription exists. A null
            // result and an exception both end in onMissing, which every caller turns into OnError
            // on the Subject.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var resolved = await _catalog.ResolveAsync(symbol, _marketType, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    if (resolved != null)
                    {
                        onResolved(resolved);
                    }
                    else
                    {
                        onMissing($"Hyperliquid {_marketLabel}: инструмент {symbol.Value} не найден в каталоге");
                    }
                }
                catch (Exception ex)
                {
                    onMissing($"Hyperliquid {_marketLabel}: каталог недоступен ({ex.Message})");
                }
            });
        }

        public IObservable<Trade> SubscribeTrades(Symbol symbol)
        {
            // Observable.Create keeps this lazy: nothing is shared or counted until someone
            // subscribes, and each subscription gets its own teardown.
            return Observable.Create<Trade>(observer =>
            {
                var subscription = SubscribeToTradeStream(symbol, observer);
                return Disposable.Create(() =>
                {
                    // The observer is detached before the decrement, so when it is the last one it
                    // is simply cut off and does not receive the OnCompleted sent during teardown.
                    subscription.Dispose();
                    UnsubscribeFromTradeStream(symbol);
                });
            });
        }

        private IDisposable SubscribeToTradeStream(Symbol symbol, IObserver<Trade> observer)
        {
            lock (_sync)
            {
                // Find-or-create runs under the lock, so two concurrent first subscribers share
                // one entry and one coordinator subscription.
                if (!_tradeStreams.TryGetValue(symbol, out var entry))
                {
                    entry = CreateTradeStreamEntry(symbol);
                    _tradeStreams[symbol] = entry;
                }

                entry.SubscriberCount++;
                // The returned disposable detaches only this observer; SubscribeTrades pairs it
                // with the decrement in UnsubscribeFromTradeStream.
                return entry.Subject.Subscribe(observer);
            }
        }

        private TradeStreamEntry CreateTradeStreamEntry(Symbol symbol)
        {
            // Окно свежести открывается ОДИН раз — в первом trades-пакете после подписки.
            // Остальной дедуп — по recent trade id.
            var entry = new TradeStreamEntry(new Subject<Trade>());
            // The payload handler captures the entry, so the dedup window and counters live as
            // long as the entry regardless of which thread the coordinator calls back on.
            ResolveMarket(symbol, market =>
            {
                var stream = HyperliquidStreamKeys.Trades(market.Coin);
                _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Creating trades stream entry, stream: {Stream}",
                    _marketLabel, symbol.Value, stream);
                var disposable = _coordinator.Subscribe(stream, json => OnTradesPayload(entry, symbol, json));
                // If the last subscriber left while the market was resolving, the new coordinator
                // subscription is disposed here; nothing else holds a reference to it.
                lock (_sync)
                {
                    if (entry.Closed)
                    {
                        disposable.Dispose();
                        return;
                    }
                    entry.WebSocketSubscription = disposable;
                }
            }, reason => FailEntry(entry.Subject, symbol, reason));
            // Reports every 30 s, starting 30 s after creation. For example, EmitCount 150 after
            // 100 at the previous report logs a delta of 50. Unsubscribe disposes the timer.
            entry.DiagTimer = new System.Threading.Timer(_ =>
            {
                var total = System.Threading.Volatile.Read(ref entry.EmitCount);
                var delta = total - entry.EmitCountLastReport;
                entry.EmitCountLastReport = total;
                _logger.LogInformation(
                    "[Diag-Trade] [Hyperliquid] [{MarketType}] [{Symbol}] emit/{IntervalSec}s={Delta} totalEmit={TotalEmit} " +
                    "rawWsSeen={RawSeen} dedup={Dedup} historySkipped={Skipped}",
                    _marketLabel, symbol.Value, DiagReportIntervalMs / 1000, delta, total,
                    System.Threading.Volatile.Read(ref entry.RawCount),
                    System.Threading.Volatile.Read(ref entry.DedupCount),
                    System.Threading.Volatile.Read(ref entry.HistorySkipped));
            }, null, DiagReportIntervalMs, DiagReportIntervalMs);
            return entry;
        }

        private void OnTradesPayload(TradeStreamEntry entry, Symbol symbol, string json)
        {
            // Every payload is counted before parsing, whether or not it maps to any trades.
            var rawTotal = System.Threading.Interlocked.Increment(ref entry.RawCount);
            var trades = new List<Trade>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                HyperliquidTradeMapper.MapArray(doc.RootElement, symbol, trades);
            }
            catch (Exception ex)
            {
                // rawTotal includes the failing payload, so parse errors are logged only among the
                // first three payloads, with the JSON cut to 300 characters plus an ellipsis.
                if (rawTotal <= 3)
                {
                    _logger.LogWarning(ex, "[Diag-Trade] [Hyperliquid] [{MarketType}] [{Symbol}] Ошибка разбора trades: {Json}",
                        _marketLabel, symbol.Value, json.Length > 300 ? json.Substring(0, 300) + "..." : json);
                }
                return;
            }
            // An empty batch returns before FirstBatchSeen is set, so the freshness window applies
            // to the first batch that actually carries trades.
            if (trades.Count == 0)
            {
                return;
            }
            long? freshCutoff = null;
            if (!entry.FirstBatchSeen)
            {
                // Первый пакет после подписки: сделки старше окна свежести считаются историей
                // и пропускаются (их id в dedup не регистрируется).
                entry.FirstBatchSeen = true;
                // Example: NowMs 1_000_000 gives a cutoff of 995_000, so a trade stamped 994_999
                // counts as history and one stamped 995_000 goes through. Later batches get no
                // cutoff and rely on dedup alone.
                freshCutoff = NowMs() - FirstTradesBatchFreshWindowMs;
            }
            var skipped = 0;
            foreach (var trade in trades)
            {
                // History trades are skipped before TryRemember, so their ids take no room in the
                // dedup window.
                if (freshCutoff.HasValue && trade.TradeTime.ToUnixTimeMilliseconds() < freshCutoff.Value)
                {
                    skipped++;
                    continue;
                }
                // Trades are emitted in the mapper's output order; duplicates are counted and
                // dropped without notice to observers.
                if (!entry.TryRemember(trade.AggregateTradeId))
                {
                    System.Threading.Interlocked.Increment(ref entry.DedupCount);
                    continue;
                }
                System.Threading.Interlocked.Increment(ref entry.EmitCount);
                entry.Subject.OnNext(trade);
            }
            // The first-batch summary and the HistorySkipped total are written only for the batch
            // that opened the window.
            if (freshCutoff.HasValue)
            {
                System.Threading.Interlocked.Add(ref entry.HistorySkipped, skipped);
                _logger.LogInformation("[Diag-Trade] [Hyperliquid] [{MarketType}] [{Symbol}] Первый пакет trades: {Total} сделок, в поток {Fresh}, история пропущена {Skipped}",
                    _marketLabel, symbol.Value, trades.Count, trades.Count - skipped, skipped);
            }
        }

        private void UnsubscribeFromTradeStream(Symbol symbol)
        {
            lock (_sync)
            {
                if (!_tradeStreams.TryGetValue(symbol, out var entry))
                {
                    return;
                }

                // Decrement and close use the same lock as find-or-create, so a new subscriber
                // either joins before the count reaches zero or creates a fresh entry after
                // removal.
                entry.SubscriberCount--;
                if (entry.SubscriberCount <= 0)
                {
                    _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] No more trade subscribers, closing stream (rawWsSeen={Raw}, totalEmit={Emit})",
                        _marketLabel, symbol.Value, System.Threading.Volatile.Read(ref entry.RawCount), System.Threading.Volatile.Read(ref entry.EmitCount));
                    // Closed is set first so that a resolution still in flight disposes its own
                    // subscription; WebSocketSubscription is still null in that case, which the ?.
                    // covers.
                    entry.Closed = true;
                    entry.DiagTimer?.Dispose();
                    entry.DiagTimer = null;
                    // OnCompleted goes before Dispose because a disposed Subject no longer accepts
                    // notifications.
                    entry.Subject.OnCompleted();
                    entry.Subject.Dispose();
                    entry.WebSocketSubscription?.Dispose();
                    _tradeStreams.Remove(symbol);
                }
            }
        }

        public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
        {
            return Observable.Create<OrderBookUpdate>(observer =>
            {
                var subscription = SubscribeToOrderBookStream(symbol, observer);
                return Disposable.Create(() =>
                {
                    subscription.Dispose();
                    UnsubscribeFromOrderBookStream(symbol);
                });
            });
        }

        private IDisposable SubscribeToOrderBookStream(Symbol symbol, IObserver<OrderBookUpdate> observer)
        {
            lock (_sync)
            {
                if (!_orderBookStreams.TryGetValue(symbol, out var entry))
                {
                    entry = CreateOrderBookStreamEntry(symbol);
                    _orderBookStreams[symbol] = entry;
                }

                entry.SubscriberCount++;
                return entry.Subject.Subscribe(observer);
            }
        }

        private OrderBookStreamEntry CreateOrderBookStreamEntry(Symbol symbol)
        {
            var subject = new Subject<OrderBookUpdate>();
            // The assembler is given the same Subject that observers attach to, so book data
            // reaches them through the assembler and not through this service.
            var assembler = new HyperliquidOrderBookAssembler(symbol, subject, _marketLabel, _logger);
            var entry = new OrderBookStreamEntry(subject, assembler);
            ResolveMarket(symbol, market =>
            {
                var bookStream = HyperliquidStreamKeys.L2Book(market.Coin);
                var bboStream = HyperliquidStreamKeys.Bbo(market.Coin);
                _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Creating orderbook stream entry, streams: {Book} + {Bbo}",
                    _marketLabel, symbol.Value, bookStream, bboStream);
                // Both coordinator streams feed one assembler, through its OnL2Book and OnBbo
                // methods respectively.
                var bookDisposable = _coordinator.Subscribe(bookStream, assembler.OnL2Book);
                var bboDisposable = _coordinator.Subscribe(bboStream, assembler.OnBbo);
                lock (_sync)
                {
                    // This is the same late-resolution handshake as for trades: if the entry has
                    // already closed, both new subscriptions are disposed.
                    if (entry.Closed)
                    {
                        bookDisposable.Dispose();
                        bboDisposable.Dispose();
                        return;
                    }
                    entry.BookKey = bookStream;
                    entry.BboKey = bboStream;
                    entry.BookSubscription = bookDisposable;
                    entry.BboSubscription = bboDisposable;
                }
            }, reason => FailEntry(subject, symbol, reason));
            // The watchdog's state lives in captured locals rather than on the entry; the timer
            // callback is the only code that touches them.
            long lastActionMs = 0;
            int watchdogActions = 0;
            int tick = 0;
            long lastSnapshots = 0, lastBbo = 0, lastEmits = 0;
            entry.Watchdog = new System.Threading.Timer(_ =>
            {
                // A MillisecondsSinceLastSnapshot of long.MaxValue is logged as -1, and lagMs
                // stays -1 while LastEventTimeMs is still 0.
                var silence = assembler.MillisecondsSinceLastSnapshot;
                var lastEvent = assembler.LastEventTimeMs;
                var lagMs = lastEvent > 0 ? NowMs() - lastEvent : -1;

                // Диагностика (30с): снапшоты за интервал и пауза от биржи.
                if (++tick % 3 == 0)
                {
                    // Runs on every third 10 s tick. The per-interval numbers are differences from
                    // the totals remembered at the previous report; for example, Snapshots 90
                    // after 60 logs l2Book/30s=30.
                    long snapshots = assembler.Snapshots, bbo = assembler.BboApplied, emits = assembler.Emits;
                    _logger.LogInformation("[Diag-Depth] [Hyperliquid] [{MarketType}] [{Symbol}] " +
                                           "l2Book/30s={Snap} bbo/30s={Bbo} emits/30s={Emits} totalL2Book={TotalSnap} " +
                                           "bboStale={Stale} lagMs={Lag} silenceMs={Silence} watchdogActions={Actions} hasBook={HasBook}",
                        _marketLabel, symbol.Value, snapshots - lastSnapshots, bbo - lastBbo, emits - lastEmits, snapshots,
                        assembler.BboStale, lagMs, silence == long.MaxValue ? -1 : silence, watchdogActions,
                        assembler.HasSnapshot);
                    lastSnapshots = snapshots; lastBbo = bbo; lastEmits = emits;
                }

                // Below 30 s of silence nothing more happens; at or above it, including the
                // long.MaxValue case, the watchdog goes on to the resend checks.
                if (silence < OrderBookSilenceThresholdMs)
                {
                    return;
                }
                // Самолечение: более OrderBookSilenceThresholdMs тишины l2Book —
                // повторная отправка подписок через координатор.
                string? bookKey, bboKey;
                lock (_sync)
                {
                    bookKey = entry.BookKey;
                    bboKey = entry.BboKey;
                }
                // The keys are null until resolution completes and stay null if it failed, so no
                // resend is attempted for an unresolved symbol.
                if (bookKey == null || bboKey == null)
                {
                    return;
                }
                // TickCount64 is monotonic, so the rate limit ignores wall-clock and server-time
                // changes; lastActionMs 0 means no action has happened yet. After an action at
                // time t, the next resend can come no earlier than t plus 60 s, roughly six ticks
                // later.
                var nowMs = Environment.TickCount64;
                if (lastActionMs != 0 && nowMs - lastActionMs < OrderBookWatchdogMinActionIntervalMs)
                {
                    return; // rate limit между действиями watchdog
                }
                lastActionMs = nowMs;
                watchdogActions++;
                _logger.LogWarning("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] l2Book молчит {Sec}с — повторный SUBSCRIBE (действие #{Action})",
                    _marketLabel, symbol.Value, silence == long.MaxValue ? -1 : silence / 1000, watchdogActions);
                // A failed resend is logged and swallowed so the timer keeps running; if the book
                // key throws, the bbo key is not resent on that tick.
                try
                {
                    _coordinator.ResendSubscribe(bookKey);
                    _coordinator.ResendSubscribe(bboKey);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Service] [Hyperliquid] [{MarketType}] [{Symbol}] ResendSubscribe failed", _marketLabel, symbol.Value);
                }
            }, null, OrderBookWatchdogIntervalMs, OrderBookWatchdogIntervalMs);
            return entry;
        }

        private void UnsubscribeFromOrderBookStream(Symbol symbol)
        {
            lock (_sync)
            {
                if (!_orderBookStreams.TryGetValue(symbol, out var entry))
                {
                    return;
                }

                entry.SubscriberCount--;
                if (entry.SubscriberCount <= 0)
                {
                    _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] No more orderbook subscribers, closing stream", _marketLabel, symbol.Value);
                    // Teardown mirrors the trade stream: mark Closed, stop the timer, complete and
                    // dispose the Subject, then drop both coordinator subscriptions.
                    entry.Closed = true;
                    entry.Watchdog?.Dispose();
                    entry.Watchdog = null;
                    entry.Subject.OnCompleted();
                    entry.Subject.Dispose();
                    entry.BookSubscription?.Dispose();
                    entry.BboSubscription?.Dispose();
                    _orderBookStreams.Remove(symbol);
                }
            }
        }

        public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
        {
            // Only logs the request together with a fixed level count of 20; the mode changes no
            // state and no subscription.
            _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] OrderBook depth {Mode}: у биржи всегда {Levels} уровней",
                _marketLabel, symbol.Value, mode, 20);
        }

        public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
        {
            return Observable.Create<Candle>(observer =>
            {
                var subscription = SubscribeToKlineStream(symbol, timeFrame, observer);
                return Disposable.Create(() =>
                {
                    subscription.Dispose();
                    UnsubscribeFromKlineStream(symbol, timeFrame);
                });
            });
        }

        private IDisposable SubscribeToKlineStream(Symbol symbol, ChartTimeFrame timeFrame, IObserver<Candle> observer)
        {
            // Candle entries are keyed by the tuple, so each symbol and time frame pair gets its
            // own coordinator stream and subscriber count.
            var key = (symbol, timeFrame);
            lock (_sync)
            {
                if (!_klineStreams.TryGetValue(key, out var entry))
                {
                    entry = CreateKlineStreamEntry(symbol, timeFrame);
                    _klineStreams[key] = entry;
                }

                entry.SubscriberCount++;
                return entry.Subject.Subscribe(observer);
            }
        }

        private KlineStreamEntry CreateKlineStreamEntry(Symbol symbol, ChartTimeFrame timeFrame)
        {
            var subject = new Subject<Candle>();
            var entry = new KlineStreamEntry(subject);
            var interval = timeFrame.ToHyperliquidInterval();
            // With no exchange interval, the entry is returned without market resolution or a
            // coordinator subscription, so its observers receive neither candles nor an error
            // until they unsubscribe.
            if (interval == null)
            {
                _logger.LogWarning("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Kline-стрима для {TimeFrame} у биржи нет",
                    _marketLabel, symbol.Value, timeFrame);
                return entry;
            }

            // The tracker gets the period in seconds and a clock in whole seconds from NowMs;
            // integer division truncates, so 125_999 ms reads as 125.
            var closeTracker = new HyperliquidKlineCloseTracker(timeFrame.ToSeconds(), () => NowMs() / 1000);
            ResolveMarket(symbol, market =>
            {
                var stream = HyperliquidStreamKeys.Candle(market.Coin, interval);
                _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Creating kline stream entry, stream: {Stream}",
                    _marketLabel, symbol.Value, stream);
                var disposable = _coordinator.Subscribe(stream, json =>
                {
                    Candle? candle;
                    try
                    {
                        using var doc = JsonDocument.Parse(json);
                        // The mapper receives the current time; parse exceptions and null results
                        // drop the payload without logging.
                        candle = HyperliquidCandleMapper.Map(doc.RootElement, NowMs());
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    if (candle == null)
                    {
                        return;
                    }
                    // The tracker may return a finished candle as well as the current one; the
                    // finished one is emitted first, so subscribers see the closed bar before the
                    // reopened bar. Both are emitted on the thread that invokes the handler.
                    var closed = closeTracker.Process(candle, out var reopened);
                    if (closed != null)
                    {
                        subject.OnNext(closed);
                    }
                    subject.OnNext(reopened);
                });
                // If the entry has already closed, the late subscription is disposed, as on the
                // other two stream kinds.
                lock (_sync)
                {
                    if (entry.Closed)
                    {
                        disposable.Dispose();
                        return;
                    }
                    entry.WebSocketSubscription = disposable;
                }
            }, reason => FailEntry(subject, symbol, reason));
            return entry;
        }

        private void UnsubscribeFromKlineStream(Symbol symbol, ChartTimeFrame timeFrame)
        {
            var key = (symbol, timeFrame);
            lock (_sync)
            {
                if (!_klineStreams.TryGetValue(key, out var entry))
                {
                    return;
                }

                entry.SubscriberCount--;
                if (entry.SubscriberCount <= 0)
                {
                    // Candle teardown has no timer to stop; otherwise it matches the trade
                    // stream's.
                    entry.Closed = true;
                    entry.Subject.OnCompleted();
                    entry.Subject.Dispose();
                    entry.WebSocketSubscription?.Dispose();
                    _klineStreams.Remove(key);
                }
            }
        }

        /// <summary>
        /// Shared failure path for all three stream kinds: it logs the reason and raises it on the
        /// Subject as an InvalidOperationException.
        /// </summary>
        private void FailEntry<T>(Subject<T> subject, Symbol symbol, string reason)
        {
            _logger.LogWarning("[Service] [Hyperliquid] [{MarketType}] [{Symbol}] {Reason}", _marketLabel, symbol.Value, reason);
            lock (_sync)
            {
                // Checked under _sync because unsubscribe disposes the Subject under the same
                // lock; a stream already closed by its last subscriber gets no error.
                if (!subject.IsDisposed)
                {
                    subject.OnError(new InvalidOperationException(reason));
                }
            }
        }
    }
}
