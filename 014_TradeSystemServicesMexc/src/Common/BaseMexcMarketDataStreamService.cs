/*
 * Shares one exchange stream among any number of Rx subscribers: one per symbol for trades and
 * order books, and one per symbol and time frame for klines. Subclasses supply the stream names,
 * the JSON decoding and the order book synchronizer. Each public subscribe method returns a lazy
 * observable. Subscribing takes the shared lock, creates the stream entry on first use by
 * registering a callback with the coordinator, raises the subscriber count and attaches the
 * observer to the entry's Subject. Disposing detaches the observer and lowers the count. At zero
 * the entry is completed, disposed, unregistered and removed. One lock guards all three
 * dictionaries.
 */
using App.Strings;
using Microsoft.Extensions.Logging;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// MEXC Spot と Perpetual の共通ロジック (市場データストリーム)。
/// 各市場固有: ストリーム名、プロトコルデシリアライザ、板同期の生成。
/// </summary>
public abstract class BaseMexcMarketDataStreamService : IMarketDataStreamService
{
    /// <summary>
    /// Every stream entry registers its raw-message callback here, and the entry keeps the returned
    /// handle so it can unregister at teardown.
    /// </summary>
    protected readonly IExchangeStreamCoordinator Coordinator;
    /// <summary>
    /// Not used by the shared logic shown here; it is kept for subclasses, such as for building
    /// order book synchronizers.
    /// </summary>
    protected readonly IOrderBookSnapshotProvider SnapshotProvider;
    protected readonly ILogger Logger;

    /// <summary>
    /// Used only as the {MarketType} value in log messages. It is read in the constructor, so a
    /// subclass must return it without relying on its own constructor having run.
    /// </summary>
    protected abstract string MarketTypeLabel { get; }

    // ------------------------------------------------------------------
    // サブクラスが実装する市場固有のメソッド
    // ------------------------------------------------------------------

    protected abstract string GetTradeStreamName(Symbol symbol);
    /// <summary>
    /// May yield zero or more trades per message; each one is pushed to the symbol's Subject in
    /// order.
    /// </summary>
    protected abstract IEnumerable<Trade> DeserializeTrades(Symbol symbol, string json);

    protected abstract string GetDepthStreamName(Symbol symbol);
    /// <summary>
    /// The synchronizer receives the Subject that subscribers are attached to, so any order book
    /// update it emits reaches them directly.
    /// </summary>
    protected abstract BaseMexcOrderBookSynchronizer CreateOrderBookSynchronizer(
        Symbol symbol,
        Subject<OrderBookUpdate> subject);

    protected abstract string GetKlineStreamName(Symbol symbol, ChartTimeFrame timeFrame);
    /// <summary>
    /// Returning null drops the message silently: no candle is emitted and the stream stays open.
    /// </summary>
    protected abstract Candle? DeserializeKline(string json);

    // ------------------------------------------------------------------
    // 共通ロジック
    // ------------------------------------------------------------------
    private readonly object _lock = new();

    /// <summary>
    /// One entry per symbol. An entry exists only while at least one subscriber holds it.
    /// </summary>
    private readonly Dictionary<Symbol, TradeStreamEntry> _tradeStreams = new();
    private readonly Dictionary<Symbol, OrderBookStreamEntry> _orderBookStreams = new();
    /// <summary>
    /// The key is a tuple, so the same symbol with two time frames gets two separate exchange
    /// streams and two counts.
    /// </summary>
    private readonly Dictionary<(Symbol, ChartTimeFrame), KlineStreamEntry> _klineStreams = new();

    protected BaseMexcMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        IOrderBookSnapshotProvider snapshotProvider,
        ILogger logger)
    {
        Coordinator = coordinator;
        SnapshotProvider = snapshotProvider;
        Logger = logger;
        Logger.LogInformation("{MarketType} Market Data Stream Service initialized", MarketTypeLabel);
    }

    public IObservable<Trade> SubscribeTrades(Symbol symbol)
    {
        Logger.LogInformation("Subscribing to {MarketType} trades for {Symbol}", MarketTypeLabel, symbol.Value);

        // Nothing happens until someone subscribes. Each subscription to the returned observable
        // is counted separately, even if the same observable is reused.
        return Observable.Create<Trade>(observer =>
        {
            var subscription = Subscribe(symbol, observer);
            return Disposable.Create(() =>
            {
                Logger.LogInformation("Unsubscribing from {MarketType} trades for {Symbol}", MarketTypeLabel, symbol.Value);
                // The observer is detached before the count is lowered, so it never sees the
                // OnCompleted sent during teardown. Disposable.Create runs this action at most
                // once, so a double dispose cannot lower the count twice.
                subscription.Dispose();
                Unsubscribe(symbol);
            });
        });
    }

    /// <summary>
    /// Example: two callers subscribe to the same symbol. The first creates the entry and the count
    /// goes 0→1. The second reuses it and the count goes 1→2. After the first disposes, the count
    /// is 1 and the stream stays. After the second disposes, it is torn down.
    /// </summary>
    private IDisposable Subscribe(Symbol symbol, IObserver<Trade> observer)
    {
        lock (_lock)
        {
            if (!_tradeStreams.TryGetValue(symbol, out var stream))
            {
                // The coordinator registration happens inside the lock, so two concurrent first
                // subscribers cannot both create a stream.
                stream = CreateTradeStream(symbol);
                _tradeStreams[symbol] = stream;
            }
            stream.SubscriberCount++;
            return stream.Subject.Subscribe(observer);
        }
    }

    private TradeStreamEntry CreateTradeStream(Symbol symbol)
    {
        var subject = new Subject<Trade>();
        var streamName = GetTradeStreamName(symbol);
        Logger.LogInformation(
            "Subscribing to {MarketType} public.aggre.deals for {Symbol}: {StreamName}",
            MarketTypeLabel,
            symbol.Value,
            streamName);
        // The callback captures the local subject rather than the dictionary entry, so it keeps
        // feeding that exact Subject until the registration is disposed.
        var webSocketSubscription = Coordinator.Subscribe(streamName, json =>
        {
            foreach (var trade in DeserializeTrades(symbol, json))
            {
                subject.OnNext(trade);
            }
        });
        return new TradeStreamEntry(subject, webSocketSubscription);
    }

    private void Unsubscribe(Symbol symbol)
    {
        lock (_lock)
        {
            // If the entry was already removed, the call is ignored rather than throwing.
            if (!_tradeStreams.TryGetValue(symbol, out var stream))
            {
                return;
            }

            stream.SubscriberCount--;
            Logger.LogDebug("{MarketType} trade subscriber count for {Symbol}: {Count}", MarketTypeLabel, symbol.Value, stream.SubscriberCount);

            // Using <= rather than == also tears the entry down if the count ever ends up below
            // zero.
            if (stream.SubscriberCount <= 0)
            {
                Logger.LogInformation("Removing {MarketType} trade stream for {Symbol}", MarketTypeLabel, symbol.Value);
                // Teardown order: complete the Subject, dispose it, then release the coordinator
                // registration, then forget the entry. A later subscribe then builds a fresh
                // entry.
                stream.Subject.OnCompleted();
                stream.Subject.Dispose();
                stream.WebSocketSubscription.Dispose();
                _tradeStreams.Remove(symbol);
            }
        }
    }

    public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
    {
        Logger.LogInformation("Subscribing to {MarketType} order book for {Symbol}", MarketTypeLabel, symbol.Value);

        return Observable.Create<OrderBookUpdate>(observer =>
        {
            var subscription = Subscribe(symbol, observer);
            return Disposable.Create(() =>
            {
                Logger.LogInformation("Unsubscribing from {MarketType} order book for {Symbol}", MarketTypeLabel, symbol.Value);
                subscription.Dispose();
                UnsubscribeOrderBook(symbol);
            });
        });
    }

    /// <summary>
    /// Same reference-counting scheme as the trade overload, applied to the order book dictionary.
    /// </summary>
    private IDisposable Subscribe(Symbol symbol, IObserver<OrderBookUpdate> observer)
    {
        lock (_lock)
        {
            if (!_orderBookStreams.TryGetValue(symbol, out var stream))
            {
                stream = CreateOrderBookStream(symbol);
                _orderBookStreams[symbol] = stream;
            }
            stream.SubscriberCount++;
            return stream.Subject.Subscribe(observer);
        }
    }

    private OrderBookStreamEntry CreateOrderBookStream(Symbol symbol)
    {
        var subject = new Subject<OrderBookUpdate>();
        // The synchronizer is created before the coordinator registration, so the diff callback
        // never sees a missing synchronizer.
        var synchronizer = CreateOrderBookSynchronizer(symbol, subject);

        var streamName = GetDepthStreamName(symbol);
        Logger.LogInformation(
            "Subscribing to {MarketType} diff depth for {Symbol}: {StreamName}",
            MarketTypeLabel,
            symbol.Value,
            streamName);
        // Raw diff messages go to the synchronizer instead of straight to the Subject. The
        // synchronizer decides what to emit.
        var webSocketSubscription = Coordinator.Subscribe(streamName, json => synchronizer.OnDiffReceived(json));

        // Initialize runs after the registration, so diffs can already reach OnDiffReceived before
        // it is called. The whole sequence runs under the caller's lock.
        synchronizer.Initialize();

        return new OrderBookStreamEntry(subject, webSocketSubscription, synchronizer);
    }

    private void UnsubscribeOrderBook(Symbol symbol)
    {
        lock (_lock)
        {
            if (!_orderBookStreams.TryGetValue(symbol, out var stream))
            {
                return;
            }

            stream.SubscriberCount--;
            Logger.LogDebug("{MarketType} order book subscriber count for {Symbol}: {Count}", MarketTypeLabel, symbol.Value, stream.SubscriberCount);

            if (stream.SubscriberCount <= 0)
            {
                Logger.LogInformation("Removing {MarketType} order book stream for {Symbol}", MarketTypeLabel, symbol.Value);
                stream.Subject.OnCompleted();
                stream.Subject.Dispose();
                stream.WebSocketSubscription.Dispose();
                // Unlike trades and klines, order book teardown also stops the synchronizer after
                // its feed is unregistered.
                stream.Synchronizer.Stop();
                _orderBookStreams.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// Affects only a live order book stream. If the symbol has no subscribers yet, the call does
    /// nothing and the mode is not stored for later.
    /// </summary>
    public void SetOrderBookDepth(Symbol symbol, TradeSystem.Abstractions.Settings.OrderBookDepthMode mode)
    {
        lock (_lock)
        {
            if (_orderBookStreams.TryGetValue(symbol, out var stream))
            {
                // The level count is resolved from the mode together with a value from the string
                // table, then handed to the synchronizer. It does not change the exchange
                // subscription itself.
                var levelsPerSide = TradeSystem.Abstractions.Settings.OrderBookDepthConstants.GetLevelsPerSide(
                    mode,
                    StringTable.GetString1());
                stream.Synchronizer.SetMaxEmitLevels(levelsPerSide);
                Logger.LogInformation(
                    "{MarketType} order book depth updated: {Symbol}, Mode={Mode}, LevelsPerSide={LevelsPerSide}",
                    MarketTypeLabel,
                    symbol.Value,
                    mode,
                    levelsPerSide);
            }
        }
    }

    public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
    {
        Logger.LogInformation("Subscribing to {MarketType} klines for {Symbol} ({TimeFrame})", MarketTypeLabel, symbol.Value, timeFrame);

        return Observable.Create<Candle>(observer =>
        {
            var subscription = Subscribe(symbol, timeFrame, observer);
            return Disposable.Create(() =>
            {
                Logger.LogInformation("Unsubscribing from {MarketType} klines for {Symbol} ({TimeFrame})", MarketTypeLabel, symbol.Value, timeFrame);
                subscription.Dispose();
                Unsubscribe(symbol, timeFrame);
            });
        });
    }

    private IDisposable Subscribe(Symbol symbol, ChartTimeFrame timeFrame, IObserver<Candle> observer)
    {
        // The tuple is built once, outside the lock, and used both for lookup and for storing the
        // new entry.
        var key = (symbol, timeFrame);
        lock (_lock)
        {
            if (!_klineStreams.TryGetValue(key, out var stream))
            {
                stream = CreateKlineStream(symbol, timeFrame);
                _klineStreams[key] = stream;
            }
            stream.SubscriberCount++;
            return stream.Subject.Subscribe(observer);
        }
    }

    private KlineStreamEntry CreateKlineStream(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var subject = new Subject<Candle>();
        var streamName = GetKlineStreamName(symbol, timeFrame);
        Logger.LogInformation(
            "Subscribing to {MarketType} klines for {Symbol}: {StreamName}",
            MarketTypeLabel,
            symbol.Value,
            streamName);
        // Kline messages map one-to-one to at most one candle. Unlike trades, no per-message list
        // is produced.
        var webSocketSubscription = Coordinator.Subscribe(streamName, json =>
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
    /// Mirrors the trade Unsubscribe, but uses the (symbol, time frame) key, so removing one time
    /// frame leaves other time frames of the same symbol open.
    /// </summary>
    private void Unsubscribe(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var key = (symbol, timeFrame);
        lock (_lock)
        {
            if (!_klineStreams.TryGetValue(key, out var stream))
            {
                return;
            }

            stream.SubscriberCount--;
            Logger.LogDebug("{MarketType} kline subscriber count for {Symbol} ({TimeFrame}): {Count}", MarketTypeLabel, symbol.Value, stream.SubscriberCount, timeFrame);

            if (stream.SubscriberCount <= 0)
            {
                Logger.LogInformation("Removing {MarketType} kline stream for {Symbol} ({TimeFrame})", MarketTypeLabel, symbol.Value, timeFrame);
                stream.Subject.OnCompleted();
                stream.Subject.Dispose();
                stream.WebSocketSubscription.Dispose();
                _klineStreams.Remove(key);
            }
        }
    }

    /// <summary>
    /// Holds what one shared trade stream needs for teardown: the fan-out Subject and the
    /// coordinator registration.
    /// </summary>
    protected sealed class TradeStreamEntry
    {
        public Subject<Trade> Subject { get; }
        public IDisposable WebSocketSubscription { get; }
        /// <summary>
        /// Changed only while the service lock is held. It starts at 0 and the first subscriber
        /// raises it to 1.
        /// </summary>
        public int SubscriberCount { get; set; }

        public TradeStreamEntry(Subject<Trade> subject, IDisposable webSocketSubscription)
        {
            Subject = subject;
            WebSocketSubscription = webSocketSubscription;
            SubscriberCount = 0;
        }
    }

    protected sealed class OrderBookStreamEntry
    {
        public Subject<OrderBookUpdate> Subject { get; }
        public IDisposable WebSocketSubscription { get; }
        /// <summary>
        /// Kept so that depth changes and teardown can reach the same synchronizer that receives
        /// this stream's diffs.
        /// </summary>
        public BaseMexcOrderBookSynchronizer Synchronizer { get; }
        public int SubscriberCount { get; set; }

        public OrderBookStreamEntry(Subject<OrderBookUpdate> subject, IDisposable webSocketSubscription, BaseMexcOrderBookSynchronizer synchronizer)
        {
            Subject = subject;
            WebSocketSubscription = webSocketSubscription;
            Synchronizer = synchronizer;
            SubscriberCount = 0;
        }
    }

    /// <summary>
    /// Same shape as the trade entry, but keyed in the dictionary by symbol and time frame.
    /// </summary>
    protected sealed class KlineStreamEntry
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
}
