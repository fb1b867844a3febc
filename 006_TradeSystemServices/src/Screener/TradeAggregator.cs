/*
 * Turns a raw trade stream for one exchange, market type and symbol into open-window statistics
 * for 1, 5, 15 or 30 second timeframes, pushed to a caller callback. Subscribe returns an
 * ImmediateBinding at once and queues the real work. A single background pump runs queued actions
 * one at a time, pausing after each. Each action builds a ScreenerPeriodAggregation, which
 * subscribes to trades and is attached to the binding. Every accepted trade updates and emits that
 * timeframe's OpenWindow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Screener;

using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.Screener;

/// <summary>
/// Оборачиваем <see cref="IMarketDataStreamService.SubscribeTrades"/> в
/// bucketing + aggregation с поддержкой fixed-time-window 1/5/15/30-секунд.
/// Подписки создаются последовательно одним читателем unbounded-Channel.
/// </summary>
/// <remarks>
/// BUCKET CONTRACT:
/// <list type="bullet">
///   <item>Bucket identity = floor(tradeTimeMs / bucketSizeMs) * bucketSizeMs.</item>
///   <item>Rollover only on the FIRST trade of the next bucket — no synthetic zero buckets between trades.</item>
///   <item>Out-of-order: ignore any trade with bucketStart &lt; currentBucket.BucketStartMs (stale).</item>
/// </list>
/// </remarks>
public sealed class TradeAggregator : IDisposable {
    /// <summary>
    /// Pause after every queued action, so subscriptions are opened at most about ten per second
    /// however many callers arrive together.
    /// </summary>
    private const int kPollIntervalDelayMs = 100;

    /// <summary>
    /// SingleReader matches the one pump loop below, and unbounded means TryWrite in Subscribe
    /// never waits for room.
    /// </summary>
    private readonly Channel<Action> queue = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly IMarketDataStreamServiceFactory streamFactory;
    private readonly CancellationTokenSource cts = new();
    private readonly Task pumpTask;
    private readonly Microsoft.Extensions.Logging.ILogger log;
    /// <summary>
    /// 0 while live, 1 after Dispose; it is read and set with Interlocked so Subscribe and queued
    /// actions on other threads see the change.
    /// </summary>
    private long disposed;

    public TradeAggregator(
        IMarketDataStreamServiceFactory streamFactory,
        Microsoft.Extensions.Logging.ILogger logger) {
        this.streamFactory = streamFactory;
        log = logger;

        // The pump runs until the token is cancelled or the writer is completed and drained. A
        // cancellation thrown by ReadAllAsync lands in the outer catch as normal shutdown.
        pumpTask = Task.Run(async () => {
            try {
                await foreach (Action action in queue.Reader.ReadAllAsync(cts.Token)) {
                    // Rechecked after each read so an item that arrives together with cancellation
                    // is not run.
                    if (cts.IsCancellationRequested) {
                        break;
                    }

                    try {
                        // A failing action is logged and skipped, so later queued subscriptions
                        // still run. ObjectDisposedException is dropped without a log entry.
                        action();
                    } catch (ObjectDisposedException) {
                    } catch (Exception ex) {
                        log.LogWarning(ex, c.hy.cvk());
                    }

                    try {
                        // Cancellation during the pause ends the loop instead of waiting it out.
                        await Task.Delay(kPollIntervalDelayMs, cts.Token);
                    } catch (OperationCanceledException) {
                        break;
                    }
                }
            } catch (OperationCanceledException) {
                // штатное завершение (Dispose).
            } catch (Exception ex) {
                log.LogError(ex, c.hy.cvl());
            }
        });
    }

    public void Dispose() {
        // Exchange lets the body run only once, even under concurrent calls.
        if (Interlocked.Exchange(ref disposed, 1L) != 0) {
            return;
        }

        try {
            // Completing the writer stops new items being accepted, and cancelling then wakes the
            // pump out of ReadAllAsync or Task.Delay. Each step has its own empty catch so later
            // steps still run. The pump task is not awaited.
            queue.Writer.TryComplete();
        } catch {
        }

        try {
            cts.Cancel();
        } catch {
        }

        try {
            cts.Dispose();
        } catch {
        }
    }

    /// <summary>
    /// Подписывается на стрим trade-ов для указанной (биржа, marketType, symbol)
    /// по набору таймфреймов. Возвращаемое значение — никогда не null:
    /// при отсутствии сервиса стриминга возвращается noop-binding и лог-предупреждение.
    /// </summary>
    public ITradeAggregatorBinding Subscribe(
        string exchangeId,
        MarketType marketType,
        string symbol,
        IReadOnlyList<ScreenerTimeFrame> timeFrames,
        Action<TradeAggregatorUpdate> onUpdate) {
        // After Dispose a noop binding is returned, so callers always get something disposable and
        // never null.
        if (Interlocked.Read(in disposed) != 0) {
            return NoopBinding.Instance;
        }

        IMarketDataStreamService? service =
            streamFactory.GetService(exchangeId, marketType);
        // No stream service exists for this exchange and market type. That is logged as a warning,
        // and the caller gets the noop binding instead of an exception.
        if (service == null) {
            log.LogWarning(c.hy.cia(), exchangeId, marketType, symbol);
            return NoopBinding.Instance;
        }

        // The binding is handed back before the aggregation exists. Attach later fills it, or
        // disposes the aggregation if the caller has already unsubscribed.
        ImmediateBinding binding = new(log);

        // Подписка создаётся в фоновом цикле очереди.
        queue.Writer.TryWrite(() => {
            // The caller unsubscribed while the item waited in the queue, so no trade subscription
            // is opened.
            if (binding.IsDisposed) {
                return;
            }

            // Dispose мог сработать до обработки элемента очереди.
            if (Interlocked.Read(in disposed) != 0) {
                return;
            }

            try {
                // Building the aggregation opens the trade subscription and emits an empty window
                // for each timeframe right away.
                ScreenerPeriodAggregation aggregation = new(
                    service,
                    exchangeId,
                    marketType,
                    symbol,
                    timeFrames,
                    onUpdate,
                    log);

                binding.Attach(aggregation);
            } catch (ObjectDisposedException) {
                // Гонка с Dispose.
            }
        });

        return binding;
    }

    /// <summary>
    /// Размер бакета в ms для таймфрейма.
    /// </summary>
    public static long BucketSizeMs(ScreenerTimeFrame tf) {
        // Any value other than the four listed throws, so IsSupported can be checked first. For
        // example, FifteenSeconds gives 15_000, so a trade at 47_300 ms falls in the bucket
        // starting at 45_000.
        switch (tf) {
            case ScreenerTimeFrame.OneSecond:
                return 1_000L;
            case ScreenerTimeFrame.FiveSeconds:
                return 5_000L;
            case ScreenerTimeFrame.FifteenSeconds:
                return 15_000L;
            case ScreenerTimeFrame.ThirtySeconds:
                return 30_000L;
            default:
                throw new ArgumentOutOfRangeException(
                    c.hy.cib(),
                    tf,
                    c.hy.cic());
        }
    }

    /// <summary>
    /// Accepts exactly the four values BucketSizeMs handles, so a true result means BucketSizeMs
    /// will not throw for that timeframe.
    /// </summary>
    public static bool IsSupported(ScreenerTimeFrame tf) =>
        tf == ScreenerTimeFrame.OneSecond
        || tf == ScreenerTimeFrame.FiveSeconds
        || tf == ScreenerTimeFrame.FifteenSeconds
        || tf == ScreenerTimeFrame.ThirtySeconds;

    /// <summary>
    /// Агрегация сделок одного символа по нескольким таймфреймам через одну
    /// подписку SubscribeTrades; для каждого таймфрейма хранится своё открытое окно.
    /// </summary>
    private sealed class ScreenerPeriodAggregation : ITradeAggregatorBinding, IDisposable {
        private readonly string exchangeId;
        private readonly MarketType marketType;
        private readonly string symbol;
        private readonly Action<TradeAggregatorUpdate> onUpdate;
        private readonly Microsoft.Extensions.Logging.ILogger log;
        private readonly IReadOnlyList<ScreenerTimeFrame> timeFrames;
        /// <summary>
        /// Handle returned by subscribing to the trade stream; disposing it ends delivery to
        /// OnTrade.
        /// </summary>
        private readonly IDisposable subscription;
        /// <summary>
        /// One OpenWindow per requested timeframe. Each entry is replaced whole on every change,
        /// because OpenWindow is immutable.
        /// </summary>
        private readonly ConcurrentDictionary<ScreenerTimeFrame, OpenWindow> windows;
        /// <summary>
        /// Set once by Dispose. OnTrade checks it so trades delivered after unsubscribe are
        /// dropped.
        /// </summary>
        private long disposed;

        public ScreenerPeriodAggregation(
            IMarketDataStreamService stream,
            string exchangeId,
            MarketType marketType,
            string symbol,
            IReadOnlyList<ScreenerTimeFrame> timeFrames,
            Action<TradeAggregatorUpdate> onUpdate,
            Microsoft.Extensions.Logging.ILogger logger) {
            this.exchangeId = exchangeId;
            this.marketType = marketType;
            this.symbol = symbol;
            this.onUpdate = onUpdate;
            log = logger;
            this.timeFrames = timeFrames;

            // Every timeframe is seeded with Empty before subscribing, so OnTrade always finds an
            // entry for each timeframe it loops over.
            windows = new ConcurrentDictionary<ScreenerTimeFrame, OpenWindow>();
            foreach (ScreenerTimeFrame tf in timeFrames) {
                windows[tf] = OpenWindow.Empty;
            }

            subscription = stream
                .SubscribeTrades(new Symbol(symbol))
                .Subscribe(OnTrade);

            // Each timeframe gets an empty window first, so a consumer learns of the symbol before
            // any trade arrives.
            foreach (ScreenerTimeFrame tf in timeFrames) {
                this.onUpdate(new TradeAggregatorUpdate(
                    exchangeId,
                    marketType,
                    symbol,
                    tf,
                    OpenWindow.Empty));
            }
        }

        private void OnTrade(Trade trade) {
            if (Interlocked.Read(in disposed) != 0) {
                return;
            }

            long tradeMs = trade.TradeTime.ToUnixTimeMilliseconds();
            decimal price = trade.Price.Value;
            decimal qty = trade.Quantity.Value;
            // Quote volume is price times quantity; for example, 2 units at 105 add 210.
            decimal quoteVol = price * qty;

            // FLOOR bucketing: trade_ts → bucket_start.
            foreach (ScreenerTimeFrame tf in timeFrames) {
                long bucketSize = TradeAggregator.BucketSizeMs(tf);
                // Integer division floors the timestamp: with a 5_000 ms bucket, 12_345 ms gives
                // 10_000.
                long bucketStart = tradeMs / bucketSize * bucketSize;
                OpenWindow current = windows[tf];

                // The first trade seen for this timeframe opens the window with open, last, high
                // and low all equal to the trade price and a count of 1.
                if (current.IsEmpty) {
                    windows[tf] = new OpenWindow(
                        bucketStartMs: bucketStart,
                        openPrice: price,
                        lastPrice: price,
                        highPrice: price,
                        lowPrice: price,
                        sumQuoteVolume: quoteVol,
                        count: 1);
                    EmitWindow(tf);
                    continue;
                }

                // The trade belongs to a later bucket, so the old window is replaced rather than
                // closed out. With 5 s buckets, a window at 10_000 followed by a trade at 25_200
                // jumps straight to 25_000, and nothing is emitted for 15_000 or 20_000.
                if (bucketStart > current.BucketStartMs) {
                    // Первая сделка следующего интервала → rollover, без синтетических
                    // пустых бакетов между сделками.
                    windows[tf] = new OpenWindow(
                        bucketStartMs: bucketStart,
                        openPrice: price,
                        lastPrice: price,
                        highPrice: price,
                        lowPrice: price,
                        sumQuoteVolume: quoteVol,
                        count: 1);
                    EmitWindow(tf);
                    continue;
                }

                // With later buckets handled above, only the same bucket reaches here. Open and
                // start stay; last becomes the trade price; high and low widen; volume and count
                // grow. Example: open 100, high 104, low 99, count 3, plus a trade of 2 at 105,
                // gives high 105, volume +210, count 4.
                if (bucketStart >= current.BucketStartMs) {
                    // Сделка посередине бакета → aggregating.
                    decimal newHigh =
                        price > current.HighPrice ? price : current.HighPrice;
                    decimal newLow =
                        price < current.LowPrice ? price : current.LowPrice;

                    windows[tf] = new OpenWindow(
                        bucketStartMs: current.BucketStartMs,
                        openPrice: current.OpenPrice,
                        lastPrice: price,
                        highPrice: newHigh,
                        lowPrice: newLow,
                        sumQuoteVolume: current.SumQuoteVolume + quoteVol,
                        count: current.Count + 1);
                    EmitWindow(tf);
                }

                // bucketStart < current.BucketStartMs → запоздалая сделка из предыдущего
                // интервала, игнорируется.
            }
        }

        /// <summary>
        /// Reads the stored window back and sends it with the symbol identity. The callback runs
        /// synchronously inside OnTrade.
        /// </summary>
        private void EmitWindow(ScreenerTimeFrame tf) {
            OpenWindow window = windows[tf];
            onUpdate(new TradeAggregatorUpdate(
                exchangeId,
                marketType,
                symbol,
                tf,
                window));
        }

        public void Dispose() {
            // Only the first call disposes the subscription. Setting the flag first also makes
            // OnTrade ignore trades that arrive during the unsubscribe.
            if (Interlocked.Exchange(ref disposed, 1L) != 0) {
                return;
            }

            // A failing unsubscribe is logged with the symbol identity and not rethrown.
            try {
                subscription.Dispose();
            } catch (Exception ex) {
                log.LogWarning(
                    ex,
                    c.hy.cvi(),
                    exchangeId,
                    marketType,
                    symbol);
            }
        }
    }

    /// <summary>
    /// Локальный плейсхолдер для unsupported-путей.
    /// </summary>
    private sealed class NoopBinding : ITradeAggregatorBinding, IDisposable {
        /// <summary>
        /// One shared instance serves every unsupported or post-dispose subscribe. Its Dispose does
        /// nothing, so callers can dispose any result alike.
        /// </summary>
        public static readonly NoopBinding Instance = new();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Binding, возвращаемый сразу из <see cref="TradeAggregator.Subscribe"/>:
    /// потребитель может отписаться ещё до того, как подписка создана в очереди.
    /// </summary>
    private sealed class ImmediateBinding : ITradeAggregatorBinding, IDisposable {
        /// <summary>
        /// Guards IsDisposed and subscription together, so Attach on the pump thread and Dispose on
        /// a caller thread cannot both miss the aggregation.
        /// </summary>
        private readonly object gate = new();
        private readonly Microsoft.Extensions.Logging.ILogger logger;
        private ScreenerPeriodAggregation? subscription;
        public bool IsDisposed { get; private set; }

        public ImmediateBinding(Microsoft.Extensions.Logging.ILogger logger) {
            this.logger = logger;
        }

        /// <summary>
        /// Whichever of Attach and Dispose takes the lock second ends up disposing the aggregation,
        /// so it is disposed once even when the caller unsubscribes first.
        /// </summary>
        public void Attach(ScreenerPeriodAggregation value) {
            bool disposeNow = false;
            lock (gate) {
                if (IsDisposed) {
                    disposeNow = true;
                } else {
                    subscription = value;
                }
            }

            if (disposeNow) {
                // Disposal happens outside the lock, and errors are swallowed here.
                try { value.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Later calls return at once. If this runs before Attach, subscription is still null and
        /// Attach disposes the aggregation instead.
        /// </summary>
        public void Dispose() {
            ScreenerPeriodAggregation? payload;
            lock (gate) {
                if (IsDisposed) {
                    return;
                }

                IsDisposed = true;
                payload = subscription;
                subscription = null;
            }

            // The aggregation is disposed outside the lock, and a failure is only logged.
            if (payload != null) {
                try {
                    payload.Dispose();
                } catch (Exception ex) {
                    logger.LogWarning(ex, c.hy.cvj());
                }
            }
        }
    }
}
