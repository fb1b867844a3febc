/*
 * Shares one exchange feed among any number of Rx subscribers, with one feed per symbol for trades
 * and order books and one per symbol and timeframe for candles. Each Subscribe method returns a
 * lazy observable. Subscribing to it takes the lock, creates the entry on first use by subscribing
 * a coordinator channel named from InstType, the feed name and the upper-cased symbol, raises the
 * subscriber count and attaches the observer to the entry's Subject. Disposing the handle detaches
 * the observer and lowers the count. At zero, the Subject is completed and disposed, the channel
 * subscription is dropped and the entry is removed.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Balances;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.Bitget.Common;

/// <summary>
/// Derived classes supply InstType, which prefixes every channel name, and MarketTypeLabel, which
/// appears only in log messages.
/// </summary>
public abstract class BaseBitgetMarketDataStreamService : IMarketDataStreamService
{
    /// <summary>
    /// One lock guards all three dictionaries and the subscriber counts in their entries, and
    /// creating and tearing down channel subscriptions also happens under it.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<Symbol, TradeStream> _tradeSubscriptions = new();
    private readonly Dictionary<Symbol, OrderBookStream> _orderBookSubscriptions = new();
    /// <summary>
    /// The key is the symbol and timeframe together, so two timeframes of one symbol get separate
    /// channels and separate counts.
    /// </summary>
    private readonly Dictionary<(Symbol Symbol, ChartTimeFrame TimeFrame), CandleStream> _klineSubscriptions = new();

    protected readonly IExchangeStreamCoordinator Coordinator;
    protected readonly ILogger Logger;

    protected abstract string InstType { get; }
    protected abstract string MarketTypeLabel { get; }

    protected BaseBitgetMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger logger)
    {
        Coordinator = coordinator;
        Logger = logger;
        Logger.LogInformation("Bitget {MarketType} stream service started", MarketTypeLabel);
    }

    // ─── Trade ───────────────────────────────────────────────

    public IObservable<Trade> SubscribeTrades(Symbol symbol)
    {
        Logger.LogInformation("Bitget {MarketType} service starting subscription for {Symbol}", MarketTypeLabel, symbol.Value);

        // Nothing is subscribed until an observer subscribes, and each subscription to the
        // returned observable counts as one subscriber.
        return Observable.Create<Trade>(observer =>
        {
            var disposable = GetOrCreateTradeSubscription(symbol, observer);

            return Disposable.Create(() =>
            {
                Logger.LogInformation("Bitget {MarketType} trade subscriber removed for {Symbol}", MarketTypeLabel, symbol.Value);
                // The observer is detached before the release, so the completion sent when the
                // count reaches zero does not reach this observer.
                disposable.Dispose();
                ReleaseTradeSubscription(symbol);
            });
        });
    }

    /// <summary>
    /// Returns only this observer's subscription to the Subject, while the shared channel
    /// subscription stays owned by the dictionary entry.
    /// </summary>
    private IDisposable GetOrCreateTradeSubscription(Symbol symbol, IObserver<Trade> observer)
    {
        lock (_lock)
        {
            if (!_tradeSubscriptions.TryGetValue(symbol, out var subscription))
            {
                // Creation runs while the lock is held, so concurrent first subscribers for one
                // symbol end up sharing a single channel subscription.
                subscription = CreateTradeSubscription(symbol);
                _tradeSubscriptions[symbol] = subscription;
            }
            subscription.SubscriberCount++;
            // A Subject does not replay, so a later subscriber sees only the trades pushed after
            // it joins.
            return subscription.Subject.Subscribe(observer);
        }
    }

    private TradeStream CreateTradeSubscription(Symbol symbol)
    {
        var subject = new Subject<Trade>();
        // For symbol btcusdt this gives "<InstType>:trade:BTCUSDT".
        var channel = $"{InstType}:trade:{symbol.Value.ToUpperInvariant()}";

        Logger.LogInformation("Bitget {MarketType} creating new trade subscription for {Symbol} on channel {Channel}",
            MarketTypeLabel, symbol.Value, channel);

        var wsSubscription = Coordinator.Subscribe(channel, message =>
        {
            // One push message can carry several trades, which are forwarded in order, and a
            // message that fails to parse yields none.
            foreach (var trade in ParseTradeMessage(message))
            {
                subject.OnNext(trade);
            }
        });

        return new TradeStream(subject, wsSubscription);
    }

    /// <summary>
    /// Runs once for each disposed subscriber and takes the same lock as the getter, so count
    /// changes and removal cannot interleave with creation.
    /// </summary>
    private void ReleaseTradeSubscription(Symbol symbol)
    {
        lock (_lock)
        {
            if (!_tradeSubscriptions.TryGetValue(symbol, out var subscription))
            {
                // A symbol with no entry leaves the dictionary untouched.
                return;
            }

            subscription.SubscriberCount--;
            Logger.LogDebug("Bitget {MarketType} trade subscriber count for {Symbol} is now {Count}",
                MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            // At zero the shared stream is torn down: any observers still attached get completion,
            // and then the Subject and the channel subscription are disposed.
            if (subscription.SubscriberCount <= 0)
            {
                Logger.LogInformation("Bitget {MarketType} closing trade subscription for {Symbol} (no subscribers)",
                    MarketTypeLabel, symbol.Value);
                subscription.Subject.OnCompleted();
                subscription.Subject.Dispose();
                subscription.WebSocketSubscription.Dispose();
                _tradeSubscriptions.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// Returns an empty list instead of throwing, so the channel callback skips bad messages
    /// without breaking.
    /// </summary>
    private IReadOnlyList<Trade> ParseTradeMessage(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<TradeMessage>(json);
            return TradeMapper.MapTrades(message!);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Bitget {MarketType} trade deserialization failed: {Message} | Payload: {Payload}",
                MarketTypeLabel, ex.Message, json.Length > 300 ? json[..300] : json);
            return Array.Empty<Trade>();
        }
    }

    // ─── OrderBook ───────────────────────────────────────────

    public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
    {
        Logger.LogInformation("Bitget {MarketType} service starting order book subscription for {Symbol}", MarketTypeLabel, symbol.Value);

        return Observable.Create<OrderBookUpdate>(observer =>
        {
            var disposable = GetOrCreateOrderBookSubscription(symbol, observer);

            return Disposable.Create(() =>
            {
                Logger.LogInformation("Bitget {MarketType} order book subscriber removed for {Symbol}", MarketTypeLabel, symbol.Value);
                disposable.Dispose();
                ReleaseOrderBookSubscription(symbol);
            });
        });
    }

    private IDisposable GetOrCreateOrderBookSubscription(Symbol symbol, IObserver<OrderBookUpdate> observer)
    {
        lock (_lock)
        {
            if (!_orderBookSubscriptions.TryGetValue(symbol, out var subscription))
            {
                subscription = CreateOrderBookSubscription(symbol);
                _orderBookSubscriptions[symbol] = subscription;
            }
            subscription.SubscriberCount++;
            return subscription.Subject.Subscribe(observer);
        }
    }

    private OrderBookStream CreateOrderBookSubscription(Symbol symbol)
    {
        var subject = new Subject<OrderBookUpdate>();
        var channel = $"{InstType}:books:{symbol.Value.ToUpperInvariant()}";
        // These single-element arrays act as mutable boxes, because the reconnect callback is
        // built before the synchronizer and the channel subscription exist and must later read and
        // replace them.
        IDisposable[] wsSubHolder = new IDisposable[1];
        var synchronizerHolder = new OrderBookSynchronizer[1];

        // On a reconnect request, the current channel subscription is disposed and a new one on
        // the same channel is stored back into the shared holder, so that teardown disposes the
        // latest one.
        synchronizerHolder[0] = new OrderBookSynchronizer(
            symbol, subject,
            onNeedsReconnect: () =>
            {
                wsSubHolder[0]?.Dispose();
                wsSubHolder[0] = Coordinator.Subscribe(channel, msg => synchronizerHolder[0].ProcessMessage(msg));
            },
            logger: Logger,
            marketTypeLabel: MarketTypeLabel);
        var synchronizer = synchronizerHolder[0];

        Logger.LogInformation("Bitget {MarketType} creating new order book subscription for {Symbol} on channel {Channel}",
            MarketTypeLabel, symbol.Value, channel);

        // The first channel subscription goes into the same holder that the reconnect callback
        // replaces.
        wsSubHolder[0] = Coordinator.Subscribe(channel, msg => synchronizer.ProcessMessage(msg));

        return new OrderBookStream(subject, wsSubHolder, synchronizer);
    }

    private void ReleaseOrderBookSubscription(Symbol symbol)
    {
        lock (_lock)
        {
            if (!_orderBookSubscriptions.TryGetValue(symbol, out var subscription))
            {
                return;
            }

            subscription.SubscriberCount--;
            Logger.LogDebug("Bitget {MarketType} order book subscriber count for {Symbol} is now {Count}",
                MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            if (subscription.SubscriberCount <= 0)
            {
                Logger.LogInformation("Bitget {MarketType} closing order book subscription for {Symbol} (no subscribers)",
                    MarketTypeLabel, symbol.Value);
                subscription.Subject.OnCompleted();
                subscription.Subject.Dispose();
                // Teardown reads the holder rather than a saved reference, so after a reconnect it
                // disposes the replacement subscription.
                subscription.WsSubHolder[0]?.Dispose();
                subscription.Synchronizer.Reset();
                _orderBookSubscriptions.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// This only changes a live order book stream; for a symbol without an entry it does nothing,
    /// and the setting is not kept for a later subscription.
    /// </summary>
    public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
    {
        lock (_lock)
        {
            if (_orderBookSubscriptions.TryGetValue(symbol, out var subscription))
            {
                // The levels per side come from the depth mode together with the Bitget exchange
                // id.
                var levelsPerSide = OrderBookDepthConstants.GetLevelsPerSide(mode, BitgetConstants.ExchangeId);
                subscription.Synchronizer.SetMaxLevels(levelsPerSide);
                Logger.LogInformation("Bitget {MarketType} order book depth updated for {Symbol} to {Mode} ({Levels}/side)",
                    MarketTypeLabel, symbol.Value, mode, levelsPerSide);
            }
        }
    }

    // ─── Candle ──────────────────────────────────────────────

    public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
    {
        Logger.LogInformation("Bitget {MarketType} service starting kline subscription for {Symbol}, timeFrame={TimeFrame}",
            MarketTypeLabel, symbol.Value, timeFrame);

        return Observable.Create<Candle>(observer =>
        {
            var disposable = GetOrCreateKlineSubscription(symbol, timeFrame, observer);

            return Disposable.Create(() =>
            {
                Logger.LogInformation("Bitget {MarketType} kline subscriber removed for {Symbol}, timeFrame={TimeFrame}",
                    MarketTypeLabel, symbol.Value, timeFrame);
                disposable.Dispose();
                ReleaseKlineSubscription(symbol, timeFrame);
            });
        });
    }

    private IDisposable GetOrCreateKlineSubscription(Symbol symbol, ChartTimeFrame timeFrame, IObserver<Candle> observer)
    {
        // The same tuple is used as the key here and in the release method, so both find the same
        // entry.
        var key = (symbol, timeFrame);

        lock (_lock)
        {
            if (!_klineSubscriptions.TryGetValue(key, out var subscription))
            {
                subscription = CreateKlineSubscription(symbol, timeFrame);
                _klineSubscriptions[key] = subscription;
            }
            subscription.SubscriberCount++;
            return subscription.Subject.Subscribe(observer);
        }
    }

    private CandleStream CreateKlineSubscription(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var subject = new Subject<Candle>();

        // ChartTimeFrame を Bitget の interval 文字列に変換
        var interval = timeFrame.ToBitgetInterval();

        // The interval is embedded in the channel name, giving for example
        // "<InstType>:candle1m:BTCUSDT".
        var normalizedInterval = $"candle{interval}";

        var channel = $"{InstType}:{normalizedInterval}:{symbol.Value.ToUpperInvariant()}";

        Logger.LogInformation("Bitget {MarketType} creating new kline subscription for {Symbol}, channel={Channel}",
            MarketTypeLabel, symbol.Value, channel);

        var wsSubscription = Coordinator.Subscribe(channel, message =>
        {
            var candle = ParseKlineMessage(message);
            // Messages that yield no candle are dropped instead of being pushed as null.
            if (candle != null)
            {
                subject.OnNext(candle);
            }
        });

        return new CandleStream(subject, wsSubscription);
    }

    private void ReleaseKlineSubscription(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var key = (symbol, timeFrame);

        lock (_lock)
        {
            if (!_klineSubscriptions.TryGetValue(key, out var subscription))
            {
                return;
            }

            subscription.SubscriberCount--;
            Logger.LogDebug("Bitget {MarketType} kline subscriber count for {Symbol} is now {Count}, timeFrame={TimeFrame}",
                MarketTypeLabel, symbol.Value, subscription.SubscriberCount, timeFrame);

            if (subscription.SubscriberCount <= 0)
            {
                Logger.LogInformation("Bitget {MarketType} closing kline subscription for {Symbol}, timeFrame={TimeFrame} (no subscribers)",
                    MarketTypeLabel, symbol.Value, timeFrame);
                subscription.Subject.OnCompleted();
                subscription.Subject.Dispose();
                subscription.WebSocketSubscription.Dispose();
                _klineSubscriptions.Remove(key);
            }
        }
    }

    /// <summary>
    /// Returns null for empty data, for an unsupported update shape or on any parse failure, and
    /// the caller treats null as nothing to push.
    /// </summary>
    private Candle? ParseKlineMessage(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<RawPushMessage>(json);

            // Missing or empty data yields no candle.
            if (message?.Data == null || message.Data.Count == 0)
                return null;

            // Updateメッセージの場合は、更新された最新のローソク足を返す
            if (string.Equals(message.Action, "update", StringComparison.OrdinalIgnoreCase))
            {
                // Only a single-row update is mapped; an update carrying two rows returns null and
                // is skipped.
                if (message.Data.Count == 1)
                {
                    return CandleMapper.MapCandle(message.Data[0]);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // For any other action, only the last row is mapped, so rows [a, b, c] yield c.
                return CandleMapper.MapCandle(message.Data[^1]);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Bitget {MarketType} kline deserialization failed: {Message} | Payload: {Payload}",
                MarketTypeLabel, ex.Message, json.Length > 300 ? json[..300] : json);
            // A failed parse is logged and ignored, so the stream stays open.
            return null;
        }
    }

    // ─── Subscription classes (internal) ────────────────────

    private sealed class TradeStream(Subject<Trade> subject, IDisposable subscription)
    {
        public Subject<Trade> Subject { get; } = subject;
        public IDisposable WebSocketSubscription { get; } = subscription;
        /// <summary>
        /// The count starts at zero and is changed only under _lock, in the get-or-create and
        /// release methods.
        /// </summary>
        public int SubscriberCount { get; set; } = 0;
    }

    private sealed class OrderBookStream(Subject<OrderBookUpdate> subject, IDisposable[] wsSubHolder, OrderBookSynchronizer synchronizer)
    {
        public Subject<OrderBookUpdate> Subject { get; } = subject;
        /// <summary>
        /// Holds the current channel subscription, which the reconnect callback may replace.
        /// </summary>
        public IDisposable[] WsSubHolder { get; } = wsSubHolder;
        public OrderBookSynchronizer Synchronizer { get; } = synchronizer;
        public int SubscriberCount { get; set; } = 0;
    }

    private sealed class CandleStream(Subject<Candle> subject, IDisposable subscription)
    {
        public Subject<Candle> Subject { get; } = subject;
        public IDisposable WebSocketSubscription { get; } = subscription;
        public int SubscriberCount { get; set; } = 0;
    }
}
