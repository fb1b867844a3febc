/*
 * Exposes trade, L2 orderbook and candle feeds as shared Rx observables. There is one live stream
 * per symbol, or per symbol and timeframe for candles, and each is fed by a coordinator
 * subscription to a KuCoin stream key. The first subscriber creates the entry under _sync, and
 * each subscriber is counted. When the last subscription is disposed, the subject is completed,
 * the socket subscription is released and the entry is removed. Raw JSON is mapped to domain
 * objects, and messages that fail to map are logged and dropped. The orderbook path adds a
 * synchronizer fed by a 50-level snapshot stream and an increment stream, and a snapshot timeout
 * with a generation counter drives re-subscription.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.KuCoin.Common.Mapping;
using TradeSystem.Services.KuCoin.Streams;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Shared KuCoin market-data streaming service for spot and futures. All websocket
/// transport goes through <see cref="IExchangeStreamCoordinator"/>.
/// This service keeps the logic that is independent of the market type:
/// L2 orderbook subscribe/resync flow, subscriber bookkeeping, and message→domain parsing.
/// Derived classes provide the market-type label used in log lines.
/// </summary>
public abstract class BaseKuCoinMarketDataStreamService : IMarketDataStreamService
{
    /// <summary>
    /// Per-symbol trade state: the subject every observer of that symbol attaches to, the
    /// coordinator subscription that feeds it, and how many Rx subscriptions currently hold it
    /// open.
    /// </summary>
    private sealed class TradeStreamEntry
    {
        public Subject<Trade> Subject { get; }
        public IDisposable WebSocketSubscription { get; }
        public int SubscriberCount { get; set; }

        public TradeStreamEntry(Subject<Trade> subject, IDisposable webSocketSubscription)
        {
            Subject = subject;
            WebSocketSubscription = webSocketSubscription;
            SubscriberCount = 0;
        }
    }

    /// <summary>
    /// Synchronizer is settable because its callbacks capture this entry, so it can only be
    /// assigned after the entry exists. WsSubscription, PreviewSubscription, Closed and
    /// SubscribeGeneration are guarded by SubscriptionSync rather than _sync, so the timeout task
    /// can use them without taking the dictionary lock.
    /// </summary>
    private sealed class OrderBookStreamEntry
    {
        public Subject<OrderBookUpdate> Subject { get; }
        public KuCoinOrderBookSynchronizer? Synchronizer { get; set; }
        public int SubscriberCount { get; set; }
        public IDisposable? WsSubscription { get; set; }
        public IDisposable? PreviewSubscription { get; set; }
        /// <summary>
        /// Set when the last subscriber leaves; Resubscribe and the timeout check return early once
        /// it is true, so a late resync cannot reopen sockets for a removed entry.
        /// </summary>
        public bool Closed { get; set; }
        /// <summary>
        /// Incremented by every Resubscribe; a pending snapshot timeout acts only if the value it
        /// captured is still the current one.
        /// </summary>
        public int SubscribeGeneration { get; set; }
        public object SubscriptionSync { get; } = new();

        public OrderBookStreamEntry(Subject<OrderBookUpdate> subject)
        {
            Subject = subject;
            SubscriberCount = 0;
        }
    }

    /// <summary>
    /// Same shape as the trade entry, but keyed in _klineStreams by symbol and timeframe, so each
    /// interval of a symbol gets its own socket stream and subject.
    /// </summary>
    private sealed class KlineStreamEntry
    {
        public Subject<Candle> Subject { get; }
        public IDisposable WebSocketSubscription { get; }
        public int SubscriberCount { get; set; }

        public KlineStreamEntry(Subject<Candle> subject, IDisposable webSocketSubscription)
        {
            Subject = subject;
            WebSocketSubscription = webSocketSubscription;
            SubscriberCount = 0;
        }
    }

    /// <summary>
    /// Guards the three dictionaries and every SubscriberCount; entries are created and torn down
    /// entirely inside it, so a subscribe racing the last unsubscribe either reuses the live entry
    /// or builds a fresh one.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<Symbol, TradeStreamEntry> _tradeStreams = new();
    private readonly Dictionary<Symbol, OrderBookStreamEntry> _orderBookStreams = new();
    private readonly Dictionary<(Symbol Symbol, ChartTimeFrame TimeFrame), KlineStreamEntry> _klineStreams = new();
    protected readonly IExchangeStreamCoordinator Coordinator;
    protected readonly ILogger Logger;

    /// <summary>
    /// How long to wait for the orderbook snapshot after subscribing before
    /// the orderbook streams are re-subscribed.
    /// </summary>
    private static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(20);

    /// <param name="coordinator">webSocket transport.</param>
    /// <param name="logger">logger; derived classes pass their concrete logger instance.</param>
    protected BaseKuCoinMarketDataStreamService(IExchangeStreamCoordinator coordinator, ILogger logger)
    {
        Coordinator = coordinator;
        Logger = logger;
        // The abstract MarketTypeLabel is read here, before any derived constructor body runs, so
        // an override must not depend on fields the derived constructor sets.
        Logger.LogInformation("[Service] [KuCoin] [{MarketType}] MarketDataStreamService initialized (coordinator-based)", MarketTypeLabel);
    }

    /// <summary>
    /// Market-type tag used in every log line.
    /// </summary>
    protected abstract string MarketTypeLabel { get; }

    public IObservable<Trade> SubscribeTrades(Symbol symbol)
    {
        Logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] SubscribeTrades requested", MarketTypeLabel, symbol.Value);

        // Nothing is opened until an observer subscribes. The returned disposable detaches this
        // observer before decrementing, so a disposing observer does not receive the OnCompleted
        // sent during teardown.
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

    private IDisposable SubscribeToTradeStream(Symbol symbol, IObserver<Trade> observer)
    {
        lock (_sync)
        {
            // The first subscriber for a symbol opens the coordinator stream; later ones only
            // attach to the existing subject.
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
        var streamKey = KuCoinStreamKeys.Trade(symbol.Value);

        Logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] Creating trades stream entry, stream: {Stream}", MarketTypeLabel, symbol.Value, streamKey);

        // Runs for each raw message; a message that fails to map yields null and is skipped, so
        // one bad message never ends the shared stream for every subscriber.
        var webSocketSubscription = Coordinator.Subscribe(streamKey, json =>
        {
            var trade = ParseTrade(json);
            if (trade != null)
            {
                subject.OnNext(trade);
            }
        });

        return new TradeStreamEntry(subject, webSocketSubscription);
    }

    private void UnsubscribeFromTradeStream(Symbol symbol)
    {
        lock (_sync)
        {
            // No entry means the stream is already gone, so an extra unsubscribe is harmless.
            if (!_tradeStreams.TryGetValue(symbol, out var entry))
            {
                return;
            }

            entry.SubscriberCount--;

            // Teardown completes the remaining observers, disposes the subject, then stops the
            // socket feed; removing the entry makes the next subscribe build a fresh one.
            if (entry.SubscriberCount <= 0)
            {
                entry.Subject.OnCompleted();
                entry.Subject.Dispose();
                entry.WebSocketSubscription.Dispose();
                _tradeStreams.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// Validate + map delegated to the static KuCoinTradeMapper.MapWs;
    /// failures are caught and logged here.
    /// </summary>
    private Trade? ParseTrade(string json)
    {
        try
        {
            return KuCoinTradeMapper.MapWs(json);
        }
        catch (Exception ex)
        {
            // Only the first 300 characters are logged; for example, a 1,000-character message
            // logs json[..300].
            Logger.LogWarning(ex, "[Service] [KuCoin] [{MarketType}] Failed to parse trade message: {Error}. Preview: {Preview}",
                MarketTypeLabel, ex.Message, json.Length > 300 ? json[..300] : json);
            return null;
        }
    }

    public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
    {
        Logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] SubscribeOrderBook requested", MarketTypeLabel, symbol.Value);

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

        // Default depth mode until a depth is set through SetOrderBookDepth.
        var maxLevels = OrderBookDepthConstants.GetLevelsPerSide(
            OrderBookDepthConstants.GetDefaultMode("KuCoin"),
            "KuCoin");

        var entry = new OrderBookStreamEntry(subject);
        // The entry exists before the synchronizer so its callbacks can close over it: a resync
        // request reruns Resubscribe for this entry, and reaching sync closes the snapshot stream
        // via StopPreview.
        entry.Synchronizer = new KuCoinOrderBookSynchronizer(symbol, subject,
            requestResync: () => Resubscribe(entry, symbol),
            onSynced: () => StopPreview(entry),
            Logger, MarketTypeLabel);
        entry.Synchronizer.SetMaxEmitLevels(maxLevels);

        Logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] Creating orderbook stream entry", MarketTypeLabel, symbol.Value);

        // Opens both streams and arms the first timeout while still under _sync, so the entry is
        // live before it is stored in the dictionary.
        Resubscribe(entry, symbol);

        return entry;
    }

    /// <summary>
    /// Opens (or re-opens after a resync) the 50-level snapshot subscription and the
    /// increment stream, and arms a timeout: if no snapshot arrived within
    /// <see cref="SnapshotTimeout"/>, re-subscribe rather than wait forever.
    /// </summary>
    private void Resubscribe(OrderBookStreamEntry entry, Symbol symbol)
    {
        // The synchronizer is assigned in CreateOrderBookStreamEntry before the first call, so the
        // null-forgiving read holds.
        var synchronizer = entry.Synchronizer!;

        lock (entry.SubscriptionSync)
        {
            if (entry.Closed)
            {
                return;
            }

            // The snapshot subscription is kept only until the synchronizer reports sync,
            // then closed through StopPreview; a resync opens it again.
            entry.PreviewSubscription ??= Coordinator.Subscribe(
                KuCoinStreamKeys.OrderBook(symbol.Value, "50"), synchronizer.OnPreview);

            // Re-subscribing after a resync: drop the old pipe and open a new one so we don't
            // accumulate duplicate handlers on the same socket.
            entry.WsSubscription?.Dispose();
            // Snapshot messages go to OnPreview and increments go to OnMessage on the same
            // synchronizer instance, which is kept across resyncs.
            entry.WsSubscription = Coordinator.Subscribe(
                KuCoinStreamKeys.OrderBook(symbol.Value, "increment@10ms"), synchronizer.OnMessage);

            // Example: the first open sets generation 1, and a resync 5 s later sets 2. When the
            // generation-1 timer fires at 20 s it sees 2 and returns; only the generation-2 timer
            // checks sync, at 25 s.
            var generation = ++entry.SubscribeGeneration;

            // Fire-and-forget timeout check; the generation number lets a later
            // resubscribe invalidate this one.
            _ = EnsureSnapshotArrives(entry, symbol, generation);
        }
    }

    private async Task EnsureSnapshotArrives(OrderBookStreamEntry entry, Symbol symbol, int generation)
    {
        // The delay runs with no lock held and is not cancelled on unsubscribe; the Closed check
        // after it covers that case.
        await Task.Delay(SnapshotTimeout).ConfigureAwait(false);

        lock (entry.SubscriptionSync)
        {
            if (entry.Closed || entry.SubscribeGeneration != generation)
            {
                return; // stop/resync already moved on — ignore this stale timeout
            }

            if (entry.Synchronizer!.IsSynchronized)
            {
                return;
            }
        }

        Logger.LogWarning("[Service] [KuCoin] [{MarketType}] [{Symbol}] OrderBook snapshot не пришёл за {Seconds} с — переподписка", MarketTypeLabel, symbol.Value, (int)SnapshotTimeout.TotalSeconds);
        // Resubscribe is called after SubscriptionSync is released and takes it again, re-checking
        // Closed. It also bumps the generation and arms a new timer, so an unsynced book retries
        // every SnapshotTimeout. Exceptions are logged here because nothing awaits this task.
        try
        {
            Resubscribe(entry, symbol);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Service] [KuCoin] [{MarketType}] [{Symbol}] Переподписка стакана не удалась", MarketTypeLabel, symbol.Value);
        }
    }

    /// <summary>
    /// Clearing the field lets the ??= in Resubscribe open a new snapshot subscription on the next
    /// resync.
    /// </summary>
    private static void StopPreview(OrderBookStreamEntry entry)
    {
        lock (entry.SubscriptionSync)
        {
            entry.PreviewSubscription?.Dispose();
            entry.PreviewSubscription = null;
        }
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

            // Stops the synchronizer and completes observers first, then marks Closed and releases
            // both sockets under SubscriptionSync, so a concurrent timeout or resync sees Closed
            // and cannot reopen them.
            if (entry.SubscriberCount <= 0)
            {
                entry.Synchronizer?.Stop();
                entry.Subject.OnCompleted();
                entry.Subject.Dispose();

                lock (entry.SubscriptionSync)
                {
                    entry.Closed = true;
                    entry.WsSubscription?.Dispose();
                    entry.WsSubscription = null;
                    entry.PreviewSubscription?.Dispose();
                    entry.PreviewSubscription = null;
                }

                _orderBookStreams.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// Applies only to a book that already has an entry. With no subscribers the call is ignored,
    /// and a later subscription starts again at the default depth.
    /// </summary>
    public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
    {
        lock (_sync)
        {
            if (!_orderBookStreams.TryGetValue(symbol, out var entry))
            {
                return;
            }

            var levels = OrderBookDepthConstants.GetLevelsPerSide(mode, "KuCoin");
            entry.Synchronizer!.SetMaxEmitLevels(levels);
            Logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] OrderBook depth: {Mode} ({Levels} levels)",
                MarketTypeLabel, symbol.Value, mode, levels);
        }
    }

    public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
    {
        Logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] SubscribeKlines requested, timeFrame={TimeFrame}", MarketTypeLabel, symbol.Value, timeFrame);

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
        // The interval string and the tracker's period both derive from the same timeframe,
        // through ToKuCoinInterval and ToSeconds.
        var streamKey = KuCoinStreamKeys.Kline(timeFrame.ToKuCoinInterval(), symbol.Value);
        // One close tracker per entry, shared by all subscribers of this symbol and timeframe.
        var closeTracker = new KuCoinKlineCloseTracker(timeFrame.ToSeconds());

        Logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] Creating kline stream entry, stream: {Stream}", MarketTypeLabel, symbol.Value, streamKey);

        var webSocketSubscription = Coordinator.Subscribe(streamKey, json =>
        {
            var candle = ParseKline(json);
            if (candle == null) return;

            // emit the closed bar (if any), then the current candle.
            var closed = closeTracker.Process(candle, out var current);
            if (closed != null) subject.OnNext(closed);
            // The current candle is pushed for every parsed message, whether or not a bar closed.
            subject.OnNext(current);
        });

        return new KlineStreamEntry(subject, webSocketSubscription);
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

            // Same teardown order as trades; removing the (symbol, timeframe) key lets a later
            // subscribe create a new tracker and stream.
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
    /// Validate + map delegated to the static KuCoinKlineMapper.MapWs; failures are
    /// caught and logged here with the market tag. The mapper's extra out value is ignored.
    /// </summary>
    private Candle? ParseKline(string json)
    {
        try
        {
            return KuCoinKlineMapper.MapWs(json, out _);
        }
        catch (Exception ex)
        {
            // As for trades, the preview is cut to 300 characters.
            Logger.LogWarning(ex, "[Service] [KuCoin] [{MarketType}] Failed to parse kline message: {Error}. Preview: {Preview}",
                MarketTypeLabel, ex.Message, json.Length > 300 ? json[..300] : json);
            return null;
        }
    }
}
