/*
 * Shares one exchange stream per symbol, or per symbol and timeframe for candles, among any number
 * of Rx subscribers. It counts subscribers under a single lock, so the first subscriber creates
 * the coordinator subscription and the last one tears it down. Trade messages are deserialized and
 * pushed into a Subject; one timer resends SUBSCRIBE while no trade has arrived, and another logs
 * emit counts. Order book diffs go to an AsterOrderBookSynchronizer, which is seeded from a
 * snapshot and publishes into the Subject itself; a watchdog resends SUBSCRIBE and requests a
 * resync when depth goes quiet or lags. Candle messages are mapped and forwarded with no watchdog.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Chart;
using TradeSystem.Services.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Aster.Common.Dto;
using TradeSystem.Services.Aster.Common.Mapping;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.Diagnostics;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Aster.Common.MarketData;

/// <summary>
/// Реализация сервиса стримов рыночных данных для Aster биржи.
/// </summary>
public sealed class AsterMarketDataStreamService : IMarketDataStreamService
{
    /// <summary>
    /// The limit applies separately to raw messages and to null deserializations: with 3, messages
    /// 1 to 3 are logged (cut at 300 characters) and later ones are only counted.
    /// </summary>
    private const int DiagRawLogLimit = 3;          // сколько первых raw-сообщений залогировать целиком, затем только счётчики
    // Раз в N мс — диагностика emit-частоты.
    private const int DiagEmitReportIntervalMs = 30000;

    // Watchdog "tape tick, not depth tick": раз в N мс проверяем, приходят ли aggTrade'ы.
    // Если нет — переотправляем SUBSCRIBE (иногда первый запрос улетает раньше, чем биржа готова).
    private const int TradeWatchdogIntervalMs = 10000;
    /// <summary>
    /// Compared after incrementing, so with a 10 s period attempts 1, 2 and 3 resend at 10 s, 20 s
    /// and 30 s, and the tick at 40 s sees attempt 4 and stops the watchdog.
    /// </summary>
    private const int MaxResubscribeAttempts = 3;

    // Watchdog depth-стрима: если сообщений нет 30с или lag последнего сообщения не меньше 15с —
    // переотправляем SUBSCRIBE и пересобираем книгу по снапшоту.
    private const int OrderBookWatchdogIntervalMs = 10000;      // период проверки
    /// <summary>
    /// Both limits are inclusive (&gt;=), and with a 10 s check period a stall is noticed up to 10
    /// s after a limit is crossed.
    /// </summary>
    private const int OrderBookSilenceThresholdMs = 30000;      // нет ни одного сообщения за это время
    private const int OrderBookLagThresholdMs = 15000;          // lag последнего сообщения не меньше этого
    /// <summary>
    /// Measured with Environment.TickCount64 from the previous action; the first action has no wait
    /// because the last-action time starts at 0.
    /// </summary>
    private const int OrderBookWatchdogMinActionIntervalMs = 60000; // между потенциально разрывными действиями

    /// <summary>
    /// One coordinator serves all three stream kinds; Subscribe returns an IDisposable that ends
    /// delivery, and ResendSubscribe is used by both watchdogs.
    /// </summary>
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly IOrderBookSnapshotProvider _snapshotProvider;
    /// <summary>
    /// Not used here; only passed to each order book synchronizer.
    /// </summary>
    private readonly IServerTimeSynchronizer? _timeSynchronizer;
    private readonly MarketType _marketType;
    private readonly string _marketLabel;
    private readonly ILogger _logger;

    // Stream entries per service — каждый стрим свой, но coordinator общий
    private readonly Dictionary<Symbol, TradeStreamEntry> _tradeStreams = new();
    /// <summary>
    /// One entry per symbol, holding the synchronizer that owns that symbol's book state.
    /// </summary>
    private readonly Dictionary<Symbol, OrderBookStreamEntry> _orderBookStreams = new();
    /// <summary>
    /// Keyed by the pair, so one symbol at two timeframes gets two independent streams and counts.
    /// </summary>
    private readonly Dictionary<(Symbol Symbol, ChartTimeFrame TimeFrame), KlineStreamEntry> _klineStreams = new();

    /// <summary>
    /// Guards all three dictionaries and every SubscriberCount; entry creation, including the
    /// coordinator Subscribe call, and teardown, including Dispose, run while it is held.
    /// </summary>
    private readonly object _sync = new();

    public AsterMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        IOrderBookSnapshotProvider snapshotProvider,
        MarketType marketType,
        ILogger logger,
        IServerTimeSynchronizer? timeSynchronizer = null)
    {
        _coordinator = coordinator;
        _snapshotProvider = snapshotProvider;
        _marketType = marketType;
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
        _timeSynchronizer = timeSynchronizer;

        _logger.LogInformation("[Service] [Aster] [{MarketType}] MarketDataStreamService initialized (coordinator-based)", _marketLabel);
    }

    /// <summary>
    /// Nothing connects until an observer subscribes, and each observer adds one to the shared
    /// entry's count. Disposal detaches the observer from the Subject first, then decrements, so
    /// the last observer's disposal closes the exchange stream.
    /// </summary>
    public IObservable<Trade> SubscribeTrades(Symbol symbol)
    {
        return Observable.Create<Trade>(observer =>
        {
            var subscription = SubscribeToTradeStream(symbol, observer);
            return Disposable.Create(() =>
            {
                subscription.Dispose();
                UnsubscribeFromTradeStream(symbol);
            });
        });
    }

    /// <summary>
    /// Two observers for the same symbol give SubscriberCount 2 and a single coordinator
    /// subscription; the second observer only sees trades from the moment it attaches.
    /// </summary>
    private IDisposable SubscribeToTradeStream(Symbol symbol, IObserver<Trade> observer)
    {
        lock (_sync)
        {
            if (!_tradeStreams.TryGetValue(symbol, out var entry))
            {
                entry = CreateTradeStreamEntry(symbol);
                _tradeStreams[symbol] = entry;
            }

            entry.SubscriberCount++;
            return entry.Subject.Subscribe(observer);
        }
    }

    private TradeStreamEntry CreateTradeStreamEntry(Symbol symbol)
    {
        var subject = new Subject<Trade>();
        // For example, symbol BTCUSDT becomes "btcusdt@aggTrade".
        var streamName = $"{symbol.Value.ToLowerInvariant()}@aggTrade";

        _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] Creating trades stream entry, stream: {Stream}", _marketLabel, symbol.Value, streamName);

        // entry присваивается после Subscribe — коллбэк обращается к нему через замыкание.
        TradeStreamEntry entry = null!;

        // Counters use Interlocked because the watchdog and diagnostic timers read them from other
        // threads.
        var webSocketSubscription = _coordinator.Subscribe(streamName, json =>
        {
            // Counts every callback, including messages that later fail to deserialize.
            var rawSeen = Interlocked.Increment(ref entry.RawCount);
            if (rawSeen <= DiagRawLogLimit)
            {
                _logger.LogInformation("[Diag-Trade] [Aster] [{MarketType}] [{Symbol}] aggTrade raw msg #{Count}: {Json}",
                    _marketLabel, symbol.Value, rawSeen, json.Length > 300 ? json.Substring(0, 300) + "..." : json);
            }

            // Null covers both a thrown exception, logged inside DeserializeTrade, and a null
            // result from the mapper.
            var trade = DeserializeTrade(json);
            if (trade == null)
            {
                var nullSeen = Interlocked.Increment(ref entry.NullCount);
                if (nullSeen <= DiagRawLogLimit)
                {
                    _logger.LogWarning("[Diag-Trade] [Aster] [{MarketType}] [{Symbol}] DeserializeTrade returned null. Raw json: {Json}",
                        _marketLabel, symbol.Value, json.Length > 300 ? json.Substring(0, 300) + "..." : json);
                }
                return;
            }

            // tape & tick живы — watchdog больше не нужен (если ещё работает)
            if (Interlocked.Increment(ref entry.TradesReceived) == 1)
            {
                // Exchange takes the timer and clears the field in one step, so this path disposes
                // and decrements at most once; null means the watchdog had already stopped itself.
                var watchdog = Interlocked.Exchange(ref entry.Watchdog, null);
                if (watchdog is not null)
                {
                    watchdog.Dispose();
                    DiagnosticsCollector.Instance?.WatchdogDecrement();
                }
            }
            Interlocked.Increment(ref entry.EmitCount);
            subject.OnNext(trade);
        });

        // The entry exists only after the coordinator subscription, whose IDisposable it keeps for
        // teardown.
        entry = new TradeStreamEntry(subject, webSocketSubscription);

        // Watchdog "tape tick, not depth tick": первый SUBSCRIBE после коннекта иногда
        // улетает ДО того, как Aster откроет data-pipeline — служебные сообщения
        // приходят (сервер жив), aggTrade'ы — нет. Переотправляем SUBSCRIBE.
        entry.Watchdog = new Timer(_ =>
        {
            // Лента заработала — watchdog свою роль выполнил, гасим его.
            if (Volatile.Read(ref entry.TradesReceived) > 0)
            {
                // Clearing the field also makes UnsubscribeFromTradeStream skip the timer, so the
                // diagnostics decrement is not repeated there.
                entry.Watchdog?.Dispose();
                entry.Watchdog = null;
                DiagnosticsCollector.Instance?.WatchdogDecrement();
                return;
            }

            // Only this timer increments the attempt count; it shows up in the diagnostic summary
            // as resubAttempts.
            var attempt = Interlocked.Increment(ref entry.ResubscribeAttempts);
            if (attempt > MaxResubscribeAttempts)
            {
                // Тишина в ленте и после 3 переподписок — либо законная тишина на неликвиде,
                // либо проблема нам неподконтрольна. Гасим watchdog.
                _logger.LogWarning("[Service] [Aster] [{MarketType}] [{Symbol}] Trade stream still silent after {Attempts} resubscribe attempts — giving up (possibly low liquidity)",
                    _marketLabel, symbol.Value, MaxResubscribeAttempts);
                // After giving up, no further resend is made for this entry, even if the tape
                // stays silent.
                entry.Watchdog?.Dispose();
                entry.Watchdog = null;
                DiagnosticsCollector.Instance?.WatchdogDecrement();
                return;
            }

            _logger.LogWarning("[Service] [Aster] [{MarketType}] [{Symbol}] Trade stream silent for {Sec}s — resending SUBSCRIBE (attempt {Attempt}/{Max})",
                _marketLabel, symbol.Value, TradeWatchdogIntervalMs / 1000, attempt, MaxResubscribeAttempts);

            // A failed resend is logged and swallowed, so the timer keeps running and the next
            // tick counts as the next attempt.
            try
            {
                _coordinator.ResendSubscribe(streamName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Service] [Aster] [{MarketType}] [{Symbol}] ResendSubscribe failed", _marketLabel, symbol.Value);
            }
        }, null, TradeWatchdogIntervalMs, TradeWatchdogIntervalMs);
        // Pairs with the decrements made wherever this trade watchdog is stopped: first trade,
        // giving up, or teardown.
        DiagnosticsCollector.Instance?.WatchdogIncrement();

        // Раз в N сек сводка по эмиту
        entry.DiagEmitTimer = new Timer(_ =>
        {
            // The delta is taken against the previous report. For example, EmitCount 150 with 100
            // last time logs 50. EmitCountLastReport is read and written only by this timer.
            var emitNow = Volatile.Read(ref entry.EmitCount);
            var emitDelta = emitNow - entry.EmitCountLastReport;
            entry.EmitCountLastReport = emitNow;

            _logger.LogInformation("[Diag-Trade] [Aster] [{MarketType}] [{Symbol}] emit/{IntervalSec}s={Delta} totalEmit={TotalEmit} rawWsSeen={RawSeen} nullDeserialize={NullSeen} resubAttempts={Attempts}",
                _marketLabel, symbol.Value, DiagEmitReportIntervalMs / 1000, emitDelta, emitNow,
                Volatile.Read(ref entry.RawCount), Volatile.Read(ref entry.NullCount), Volatile.Read(ref entry.ResubscribeAttempts));
        }, null, DiagEmitReportIntervalMs, DiagEmitReportIntervalMs);

        return entry;
    }

    /// <summary>
    /// Runs from an observer's disposal. If the entry is already gone it does nothing, so extra
    /// calls are harmless.
    /// </summary>
    private void UnsubscribeFromTradeStream(Symbol symbol)
    {
        lock (_sync)
        {
            if (!_tradeStreams.TryGetValue(symbol, out var entry))
                return;

            entry.SubscriberCount--;

            // The teardown order is: stop both timers, complete the Subject for any observers
            // still attached, release the coordinator subscription, then remove the entry so the
            // next subscriber builds a fresh one.
            if (entry.SubscriberCount <= 0)
            {
                _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] No more trade subscribers, closing stream (rawWsSeen={Raw}, totalEmit={Emit})",
                    _marketLabel, symbol.Value, Volatile.Read(ref entry.RawCount), Volatile.Read(ref entry.EmitCount));
                if (entry.Watchdog is not null)
                {
                    entry.Watchdog.Dispose();
                    entry.Watchdog = null;
                    DiagnosticsCollector.Instance?.WatchdogDecrement();
                }
                entry.DiagEmitTimer?.Dispose();
                entry.DiagEmitTimer = null;
                entry.Subject.OnCompleted();
                entry.Subject.Dispose();
                entry.WebSocketSubscription.Dispose();
                _tradeStreams.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// Any exception is logged with the first 300 characters of the message and turned into null,
    /// so one bad message does not end the stream.
    /// </summary>
    private Trade? DeserializeTrade(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<AsterAggTradeDto>(json);
            return AsterTradeMapper.Map(dto!);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Diag-Trade] [Aster] [{MarketType}] DeserializeTrade THREW. Raw json: {Json}",
                _marketLabel, json.Length > 300 ? json.Substring(0, 300) + "..." : json);
            return null;
        }
    }

    /// <summary>
    /// Same reference-counted pattern as trades, but updates are produced by the synchronizer
    /// rather than by this class.
    /// </summary>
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

    /// <summary>
    /// The first observer triggers entry creation, which starts snapshot initialization before the
    /// observer attaches to the Subject.
    /// </summary>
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
        // The synchronizer is given the Subject and publishes book updates into it; this class
        // never calls OnNext for the book.
        var synchronizer = new AsterOrderBookSynchronizer(symbol, subject, _snapshotProvider, _marketType, _logger, _timeSynchronizer);
        // For example, BTCUSDT becomes "btcusdt@depth@100ms".
        var streamName = $"{symbol.Value.ToLowerInvariant()}@depth@100ms";

        _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] Creating orderbook stream entry, stream: {Stream}", _marketLabel, symbol.Value, streamName);

        // Подписка через координатор. Каждое сообщение — diff книги
        var webSocketSubscription = _coordinator.Subscribe(streamName, json =>
        {
            // Only the raw string is passed on; parsing, sequencing against the snapshot, and
            // timing stats live in the synchronizer.
            synchronizer.OnDiffReceived(json);
        });

        // Запускаем синхронизатор для этого символа (инициализация снапшотом)
        synchronizer.Initialize();

        // Initialize was called after the coordinator subscription, so diffs arriving during
        // initialization are already delivered to the synchronizer.
        var entry = new OrderBookStreamEntry(subject, webSocketSubscription, synchronizer);

        // Watchdog: каждые OrderBookWatchdogIntervalMs проверяем тишину и lag потока.
        // Нет ни одного сообщения 30с — или lag последнего сообщения не меньше 15с — действуем:
        //  1) _coordinator.ResendSubscribe — переотправляет SUBSCRIBE
        //  2) synchronizer.ResyncOnSilence — пересобирает книгу по снапшоту (может быть пропущен, возвращает причину)
        // Минимальный интервал между действиями — 60с.
        long lastActionMs = 0L;
        // These locals are captured by the timer callback, so each order book entry has its own
        // watchdog state for as long as its timer lives.
        var watchdogActionCount = 0;
        long unhealthySinceMs = 0L; // для диагностики: в плохом состоянии с этого момента (старт 0)
        // The last reported totals, so each summary shows a delta; the first summary is compared
        // against 0 and shows the full totals.
        long lastDiagMsgCount = 0L;
        long lastDiagDiffCount = 0L;
        // Every third 10 s tick gives a summary about every 30 s, for example at ticks 3, 6 and 9.
        int diagTickCounter = 0;

        entry.Watchdog = new Timer(_ =>
        {
            // The silence and lag figures both come from the synchronizer, which records when
            // stream messages arrive.
            var silenceMs = synchronizer.MillisecondsSinceLastStreamMessage;
            var lagMs = synchronizer.LastMessageLagMs;
            var silent = silenceMs >= OrderBookSilenceThresholdMs;
            // For example, lag 15000 ms counts as stale even if messages keep arriving, and
            // silence 29999 ms alone does not trigger.
            var stale = lagMs >= OrderBookLagThresholdMs;

            // --- Диагностика: раз в 30с (3 тика) — сколько сообщений/diff'ов пришло с прошлого репорта ---
            var diagTick = Interlocked.Increment(ref diagTickCounter);
            if (diagTick % 3 == 0)
            {
                var totalMsgs = synchronizer.TotalStreamMessages;
                var totalDiffs = synchronizer.TotalDiffsApplied;
                var msgsDelta = totalMsgs - lastDiagMsgCount;
                var diffsDelta = totalDiffs - lastDiagDiffCount;
                lastDiagMsgCount = totalMsgs;
                lastDiagDiffCount = totalDiffs;

                _logger.LogInformation(
                    "[Diag-Depth] [Aster] [{MarketType}] [{Symbol}] msgs/30s={MsgsDelta} diffs/30s={DiffsDelta} totalMsgs={TotalMsgs} lagMs={Lag} silenceMs={Silence} resyncs={Resyncs} watchdogActions={Actions} initialized={Init}",
                    _marketLabel, symbol.Value, msgsDelta, diffsDelta, totalMsgs, lagMs, silenceMs, synchronizer.TotalResyncs, watchdogActionCount, synchronizer.IsInitialized);
            }

            // Healthy ticks never act. They log recovery once if an unhealthy period was open,
            // then reset its start to 0.
            if (!silent && !stale)
            {
                if (unhealthySinceMs != 0L)
                {
                    _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook stream recovered (unhealthy for {Sec}s, watchdog actions: {Actions}, lag now {LagMs}ms)",
                        _marketLabel, symbol.Value, (Environment.TickCount64 - unhealthySinceMs) / 1000, watchdogActionCount, lagMs);
                    unhealthySinceMs = 0L;
                }

                return;
            }

            // Records only the start of the unhealthy period, so the recovery log reports its full
            // length.
            if (unhealthySinceMs == 0L)
                unhealthySinceMs = Environment.TickCount64;

            var now = Environment.TickCount64;
            // If an action ran at 100 s, unhealthy ticks at 110 to 150 s are skipped, and the tick
            // at 160 s may act again.
            if (lastActionMs != 0L && now - lastActionMs < OrderBookWatchdogMinActionIntervalMs)
                return; // слишком рано для ещё одного потенциально разрывного действия

            // Set before the resend, so a failed resend still holds off the next action for 60 s.
            lastActionMs = now;
            var actionNumber = Interlocked.Increment(ref watchdogActionCount);

            _logger.LogWarning(
                "[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook stream unhealthy (silence={SilenceSec}s, lag={LagMs}ms) — resending SUBSCRIBE + resync (watchdog action #{Action})",
                _marketLabel, symbol.Value, silenceMs / 1000, lagMs, actionNumber);

            // A failed resend is logged and swallowed, and the resync below is still attempted.
            try
            {
                _coordinator.ResendSubscribe(streamName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Service] [Aster] [{MarketType}] [{Symbol}] ResendSubscribe failed", _marketLabel, symbol.Value);
            }

            // A non-null result is the synchronizer's reason for declining the resync. It is only
            // logged, and the watchdog does not retry it until the next allowed action.
            var skipReason = synchronizer.ResyncOnSilence();
            if (skipReason is not null)
                _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] Watchdog resync skipped: {Reason}", _marketLabel, symbol.Value, skipReason);
        }, null, OrderBookWatchdogIntervalMs, OrderBookWatchdogIntervalMs);

        return entry;
    }

    /// <summary>
    /// Teardown stops the watchdog, completes the Subject, releases the coordinator subscription,
    /// then stops the synchronizer. Unlike the trade watchdog, this one was never counted in
    /// DiagnosticsCollector.
    /// </summary>
    private void UnsubscribeFromOrderBookStream(Symbol symbol)
    {
        lock (_sync)
        {
            if (!_orderBookStreams.TryGetValue(symbol, out var entry))
                return;

            entry.SubscriberCount--;

            if (entry.SubscriberCount <= 0)
            {
                _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] No more orderbook subscribers, closing stream", _marketLabel, symbol.Value);

                entry.Watchdog?.Dispose();
                entry.Watchdog = null;

                entry.Subject.OnCompleted();
                entry.Subject.Dispose();
                entry.WebSocketSubscription.Dispose();
                entry.Synchronizer.Stop();
                _orderBookStreams.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// This only affects a live entry; if the symbol has no order book stream, the mode is dropped
    /// and not stored for later.
    /// </summary>
    public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
    {
        lock (_sync)
        {
            if (!_orderBookStreams.TryGetValue(symbol, out var entry))
                return;
            // The level count per side comes from the shared depth constants for the "Aster"
            // exchange key, and the synchronizer applies it to what it emits.
            var newMax = OrderBookDepthConstants.GetLevelsPerSide(mode, "Aster");
            entry.Synchronizer.SetMaxEmitLevels(newMax);
            _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook depth изменён: {Mode} ({Levels} уровней)",
                _marketLabel, symbol.Value, mode, newMax);
        }
    }

    /// <summary>
    /// Reference-counted per symbol and timeframe pair; there is no watchdog and no snapshot.
    /// </summary>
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
        // The interval suffix comes from ToBinanceInterval, so the stream name follows the same
        // kline naming.
        var streamName = $"{symbol.Value.ToLowerInvariant()}@kline_{timeFrame.ToBinanceInterval()}";

        _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] Creating kline stream entry, stream: {Stream}", _marketLabel, symbol.Value, streamName);

        // Messages that fail to map are dropped without logging or counting.
        var webSocketSubscription = _coordinator.Subscribe(streamName, json =>
        {
            var candle = DeserializeKline(json);
            if (candle != null)
            {
                subject.OnNext(candle);
            }
        });

        return new KlineStreamEntry(subject, webSocketSubscription);
    }

    /// <summary>
    /// Mirrors the trade teardown without timers: complete, dispose the Subject, release the
    /// coordinator subscription, remove.
    /// </summary>
    private void UnsubscribeFromKlineStream(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var key = (symbol, timeFrame);
        lock (_sync)
        {
            if (!_klineStreams.TryGetValue(key, out var entry))
                return;

            entry.SubscriberCount--;

            if (entry.SubscriberCount <= 0)
            {
                entry.Subject.OnCompleted();
                entry.Subject.Dispose();
                entry.WebSocketSubscription.Dispose();
                _klineStreams.Remove(key);
            }
        }
    }

    /// <summary>
    /// Catches everything and returns null with no logging, unlike DeserializeTrade.
    /// </summary>
    private static Candle? DeserializeKline(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<AsterKlineStreamDto>(json);
            return AsterKlineMapper.MapFromStream(dto!);
        }
        catch
        {
            return null;
        }
    }

    // Internal stream entry classes
    private sealed class TradeStreamEntry
    {
        public TradeStreamEntry(Subject<Trade> subject, IDisposable webSocketSubscription)
        {
            Subject = subject;
            WebSocketSubscription = webSocketSubscription;
        }

        public Subject<Trade> Subject { get; }
        public IDisposable WebSocketSubscription { get; }
        /// <summary>
        /// Changed only while _sync is held.
        /// </summary>
        public int SubscriberCount { get; set; }
        /// <summary>
        /// The counters are public fields rather than properties because Interlocked and Volatile
        /// need them by ref.
        /// </summary>
        public int TradesReceived;      // сколько aggTrade'ов пришло
        public int ResubscribeAttempts; // сколько раз watchdog ре-подписывал этот стрим
        public int RawCount;            // всего coordinator-коллбэков
        public int NullCount;           // из них DeserializeTrade вернул null
        public int EmitCount;           // трейдов успешно ушло в Subject.OnNext
        /// <summary>
        /// Read and written only by DiagEmitTimer, so it needs no atomics.
        /// </summary>
        public int EmitCountLastReport; // для дельты в диагностическом репорте
        /// <summary>
        /// Null once the watchdog has stopped, whether after the first trade, after giving up, or
        /// at teardown.
        /// </summary>
        public Timer? Watchdog;
        public Timer? DiagEmitTimer;
    }

    private sealed class OrderBookStreamEntry
    {
        public OrderBookStreamEntry(
            Subject<OrderBookUpdate> subject,
            IDisposable webSocketSubscription,
            AsterOrderBookSynchronizer synchronizer)
        {
            Subject = subject;
            WebSocketSubscription = webSocketSubscription;
            Synchronizer = synchronizer;
        }

        public Subject<OrderBookUpdate> Subject { get; }
        public IDisposable WebSocketSubscription { get; }
        public AsterOrderBookSynchronizer Synchronizer { get; }
        /// <summary>
        /// Changed only while _sync is held.
        /// </summary>
        public int SubscriberCount { get; set; }
        /// <summary>
        /// Assigned once at creation and cleared at teardown; the watchdog never clears it itself.
        /// </summary>
        public Timer? Watchdog { get; set; }
    }

    private sealed class KlineStreamEntry
    {
        public KlineStreamEntry(Subject<Candle> subject, IDisposable webSocketSubscription)
        {
            Subject = subject;
            WebSocketSubscription = webSocketSubscription;
        }

        public Subject<Candle> Subject { get; }
        public IDisposable WebSocketSubscription { get; }
        /// <summary>
        /// Changed only while _sync is held; the entry is removed when the count reaches 0.
        /// </summary>
        public int SubscriberCount { get; set; }
    }
}
