/*
 * Lets many Rx subscribers share one exchange WebSocket topic for three kinds of stream: trades
 * per symbol, the order book per symbol, and candles per symbol and timeframe. Each stream key has
 * one entry in a lock-guarded dictionary, holding a Subject, the coordinator subscription and a
 * subscriber count. Subscribing to a returned observable creates the entry on first use,
 * increments the count and attaches the observer to the Subject. Disposing detaches the observer
 * and decrements the count; at zero the entry completes its Subject, releases the topic and is
 * removed, so a later subscriber starts fresh. Incoming JSON is parsed in coordinator callbacks,
 * and parse failures are logged and dropped.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Text.Json;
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
using TradeSystem.Services.Chart;
using Bybit.Payloads;

namespace TradeSystem.Services.Bybit.Common
{
    /// <summary>
    /// Base market data stream service for Bybit (V5): trades, order book, klines over WebSocket.
    /// Uses <see cref="IExchangeStreamCoordinator"/> so subscribers of the same topic share one WebSocket subscription.
    /// </summary>
    public abstract class BaseBybitMarketDataStreamService : IMarketDataStreamService
    {
        /// <summary>
        /// Source of topic callbacks; every IDisposable it returns from Subscribe is what keeps
        /// that topic registered, so it must be disposed when the entry is torn down.
        /// </summary>
        protected readonly IExchangeStreamCoordinator Coordinator;
        protected readonly ILogger Logger;

        /// <summary>
        /// One lock guards all three dictionaries and every SubscriberCount. Lookup, creation and
        /// registration of an entry all happen inside it, so two concurrent first subscribers for
        /// the same key cannot each open a topic.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by Symbol, so sharing depends on Symbol's equality; the topic itself is built from
        /// the upper-cased value.
        /// </summary>
        private readonly Dictionary<Symbol, TradeStreamEntry> _tradeSubscriptions = new Dictionary<Symbol, TradeStreamEntry>();
        private readonly Dictionary<Symbol, OrderBookStreamEntry> _depthSubscriptions = new Dictionary<Symbol, OrderBookStreamEntry>();
        /// <summary>
        /// Tuple key: the same symbol on two timeframes gets two separate entries and two topics.
        /// </summary>
        private readonly Dictionary<(Symbol, ChartTimeFrame), CandleStreamEntry> _klineSubscriptions = new Dictionary<(Symbol, ChartTimeFrame), CandleStreamEntry>();

        protected BaseBybitMarketDataStreamService(IExchangeStreamCoordinator coordinator, ILogger logger)
        {
            Coordinator = coordinator;
            Logger = logger;
            // MarketTypeLabel is abstract and read here in the base constructor, so the derived
            // override runs before the derived constructor body and must not rely on fields set
            // there.
            Logger.LogInformation("{MarketType}: Market data stream service created", MarketTypeLabel);
        }

        /// <summary>Subscribes publicTrade.{symbol} to the coordinator.</summary>
        public IObservable<Trade> SubscribeTrades(Symbol symbol)
        {
            Logger.LogInformation("{MarketType}: SubscribeTrades for symbol={Symbol}", MarketTypeLabel, symbol.Value);
            // Observable.Create defers all work until the result is subscribed; each subscription
            // counts separately, so subscribing to the same observable twice adds two to the
            // count.
            return Observable.Create<Trade>(observer =>
            {
                var disposable = SubscribeTrades(symbol, observer);
                return Disposable.Create(() =>
                {
                    Logger.LogInformation("{MarketType}: Unsubscribing from trades for {Symbol}", MarketTypeLabel, symbol.Value);
                    // The observer is detached before the count drops, so this observer never
                    // receives the OnCompleted sent when the entry is torn down.
                    disposable.Dispose();
                    OnTradesUnsubscribed(symbol);
                });
            });
        }

        private IDisposable SubscribeTrades(Symbol symbol, IObserver<Trade> observer)
        {
            lock (_lock)
            {
                // Only the first subscriber for a symbol reaches CreateTradeSubscription; later
                // ones reuse the existing Subject and topic.
                if (!_tradeSubscriptions.TryGetValue(symbol, out var subscription))
                {
                    subscription = CreateTradeSubscription(symbol);
                    _tradeSubscriptions[symbol] = subscription;
                }
                // Incremented under the same lock as the decrement in OnTradesUnsubscribed, which
                // keeps the count consistent with the dictionary.
                subscription.SubscriberCount++;
                return subscription.Subject.Subscribe(observer);
            }
        }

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

        private TradeStreamEntry CreateTradeSubscription(Symbol symbol)
        {
            var subject = new Subject<Trade>();
            // For example, symbol "btcusdt" yields the topic "publicTrade.BTCUSDT".
            var topic = "publicTrade." + symbol.Value.ToUpperInvariant();
            Logger.LogInformation("{MarketType}: Creating WebSocket subscription for {Symbol}, topic={Topic}", MarketTypeLabel, symbol.Value, topic);
            // The callback runs outside _lock. One message can carry several trades, and they are
            // pushed in the order ParseTradesMessage returns them.
            var wsSub = Coordinator.Subscribe(topic, json =>
            {
                var trades = ParseTradesMessage(json);
                foreach (var t in trades)
                    subject.OnNext(t);
            });
            return new TradeStreamEntry(subject, wsSub);
        }

        private void OnTradesUnsubscribed(Symbol symbol)
        {
            lock (_lock)
            {
                // If the entry has already been removed, the call does nothing.
                if (!_tradeSubscriptions.TryGetValue(symbol, out var sub)) return;
                sub.SubscriberCount--;
                Logger.LogDebug("{MarketType}: Unsubscribed from trades for {Symbol}, remaining subscribers={Count}", MarketTypeLabel, symbol.Value, sub.SubscriberCount);
                // At zero, the Subject is completed and disposed first, then the coordinator
                // subscription is released and the entry is removed.
                if (sub.SubscriberCount <= 0)
                {
                    Logger.LogInformation("{MarketType}: No more trade subscribers for {Symbol}, disposing WebSocket subscription", MarketTypeLabel, symbol.Value);
                    sub.Subject.OnCompleted();
                    sub.Subject.Dispose();
                    sub.WebSocketSubscription.Dispose();
                    _tradeSubscriptions.Remove(symbol);
                }
            }
        }

        /// <summary>
        /// Any exception becomes an empty list after a warning, so one malformed frame yields no
        /// trades and does not escape into the coordinator callback.
        /// </summary>
        private IReadOnlyList<Trade> ParseTradesMessage(string json)
        {
            try
            {
                var msg = JsonSerializer.Deserialize<TradeStreamMessage>(json);
                return TradeMapper.ToTrades(msg);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "{MarketType}: Error parsing trades message", MarketTypeLabel);
                return Array.Empty<Trade>();
            }
        }

        /// <summary>
        /// Supplied by each derived class. It tags every log line and is passed to each
        /// OrderBookBuilder.
        /// </summary>
        protected abstract string MarketTypeLabel { get; }

        /// <summary>WebSocket order-book topic depth; each side is trimmed to <see cref="OrderBookDepthMode"/> via <see cref="OrderBookDepthConstants.GetLevelsPerSide"/>.</summary>
        protected virtual int OrderBookWebSocketDepth => 200;

        /// <summary>Subscribes to orderbook.{depth}.{symbol} and applies snapshot/delta. Use SetOrderBookDepth to limit displayed levels.</summary>
        public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
        {
            Logger.LogInformation("{MarketType}: SubscribeOrderBook for symbol={Symbol}", MarketTypeLabel, symbol.Value);
            return Observable.Create<OrderBookUpdate>(observer =>
            {
                var disposable = SubscribeOrderBook(symbol, observer);
                return Disposable.Create(() =>
                {
                    Logger.LogInformation("{MarketType}: Unsubscribing from order book for {Symbol}", MarketTypeLabel, symbol.Value);
                    disposable.Dispose();
                    OnDepthUnsubscribed(symbol);
                });
            });
        }

        private IDisposable SubscribeOrderBook(Symbol symbol, IObserver<OrderBookUpdate> observer)
        {
            lock (_lock)
            {
                if (!_depthSubscriptions.TryGetValue(symbol, out var subscription))
                {
                    subscription = CreateDepthSubscription(symbol);
                    _depthSubscriptions[symbol] = subscription;
                }
                subscription.SubscriberCount++;
                return subscription.Subject.Subscribe(observer);
            }
        }

        private sealed class OrderBookStreamEntry
        {
            public Subject<OrderBookUpdate> Subject { get; }
            public IDisposable[] WsSubHolder { get; }
            public OrderBookBuilder Synchronizer { get; }
            public int SubscriberCount { get; set; }
            public OrderBookStreamEntry(Subject<OrderBookUpdate> subject, IDisposable[] wsSubHolder, OrderBookBuilder synchronizer)
            {
                Subject = subject;
                WsSubHolder = wsSubHolder;
                Synchronizer = synchronizer;
                SubscriberCount = 0;
            }
        }

        private OrderBookStreamEntry CreateDepthSubscription(Symbol symbol)
        {
            var subject = new Subject<OrderBookUpdate>();
            var topicSymbol = symbol.Value.ToUpperInvariant();
            // With the default depth of 200 and symbol "ethusdt", this yields
            // "orderbook.200.ETHUSDT".
            var topicFull = $"orderbook.{OrderBookWebSocketDepth}.{topicSymbol}";
            // The one-element array is a mutable cell shared by ResubscribeCore and the entry.
            // When ResubscribeCore replaces the subscription, OnDepthUnsubscribed still disposes
            // whichever one is current.
            var wsSubHolder = new IDisposable[1];
            // The builder's constructor needs ResubscribeCore before the builder exists, so the
            // callback reads the builder through this cell when a message arrives, not when the
            // closure is created.
            var syncRef = new OrderBookBuilder[1];
            // Handed to the builder. When invoked, it disposes the current coordinator
            // subscription and registers a new one on the same topic, storing it back into
            // wsSubHolder.
            void ResubscribeCore()
            {
                wsSubHolder[0]?.Dispose();
                wsSubHolder[0] = Coordinator.Subscribe(topicFull, OnDepthMessageReceived);
                return;

                void OnDepthMessageReceived(string json) => syncRef[0].OnDepthMessage(json);
            }
            syncRef[0] = new OrderBookBuilder(symbol, subject, ResubscribeCore, Logger, MarketTypeLabel);
            var synchronizer = syncRef[0];
            void ReceiveAction(string json)
            {
                synchronizer.OnDepthMessage(json);
            }

            Logger.LogInformation("{MarketType}: Creating WebSocket subscription for {Symbol}, topic={Topic}", MarketTypeLabel, symbol.Value, topicFull);
            // The first registration happens only after the builder exists, so no message can
            // arrive while it is unset.
            wsSubHolder[0] = Coordinator.Subscribe(topicFull, ReceiveAction);
            return new OrderBookStreamEntry(subject, wsSubHolder, synchronizer);
        }

        private void OnDepthUnsubscribed(Symbol symbol)
        {
            lock (_lock)
            {
                if (!_depthSubscriptions.TryGetValue(symbol, out var sub)) return;
                sub.SubscriberCount--;
                Logger.LogDebug("{MarketType}: Unsubscribed from order book for {Symbol}, remaining subscribers={Count}", MarketTypeLabel, symbol.Value, sub.SubscriberCount);
                if (sub.SubscriberCount <= 0)
                {
                    Logger.LogInformation("{MarketType}: No more order book subscribers for {Symbol}, disposing WebSocket subscription", MarketTypeLabel, symbol.Value);
                    sub.Subject.OnCompleted();
                    sub.Subject.Dispose();
                    // Disposes the subscription currently held, which may be one created later by
                    // ResubscribeCore rather than the one made at creation.
                    sub.WsSubHolder[0]?.Dispose();
                    sub.Synchronizer.UnsubscribeFromStream();
                    _depthSubscriptions.Remove(symbol);
                }
            }
        }

        /// <inheritdoc />
        public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
        {
            lock (_lock)
            {
                // Without a live order book entry for the symbol this does nothing, and the
                // setting is not stored. An entry created later, including after a full teardown,
                // gets a new builder without it.
                if (_depthSubscriptions.TryGetValue(symbol, out var sub))
                {
                    // Levels are capped at the WebSocket depth. For example, a mode mapping to 500
                    // levels per side with a depth of 200 gives 200.
                    var size = Math.Min(OrderBookDepthConstants.GetLevelsPerSide(mode, "Bybit"), OrderBookWebSocketDepth);
                    sub.Synchronizer.SetDisplayLevels(size);
                    Logger.LogInformation("{MarketType}: Order book depth set for {Symbol}: mode={Mode}, levelsPerSide={Size}", MarketTypeLabel, symbol.Value, mode, size);
                }
            }
        }

        /// <summary>Subscribes to WebSocket kline.{interval}.{symbol} and emits candles. Multiple subscribers to the same symbol+timeframe share one WebSocket subscription.</summary>
        public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
        {
            Logger.LogInformation("{MarketType}: SubscribeKlines for symbol={Symbol}, timeFrame={TimeFrame}", MarketTypeLabel, symbol.Value, timeFrame);
            return Observable.Create<Candle>(observer =>
            {
                var disposable = SubscribeKlines(symbol, timeFrame, observer);
                return Disposable.Create(() =>
                {
                    Logger.LogInformation("{MarketType}: Unsubscribing from klines for {Symbol}, timeFrame={TimeFrame}", MarketTypeLabel, symbol.Value, timeFrame);
                    disposable.Dispose();
                    OnKlineUnsubscribed(symbol, timeFrame);
                });
            });
        }

        private IDisposable SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame, IObserver<Candle> observer)
        {
            // Symbol and timeframe together key the entry, matching the key used in
            // OnKlineUnsubscribed.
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

        private sealed class CandleStreamEntry
        {
            public Subject<Candle> Subject { get; }
            public IDisposable WebSocketSubscription { get; }
            public int SubscriberCount { get; set; }
            public CandleStreamEntry(Subject<Candle> subject, IDisposable webSocketSubscription)
            {
                Subject = subject;
                WebSocketSubscription = webSocketSubscription;
                SubscriberCount = 0;
            }
        }

        private CandleStreamEntry CreateKlineSubscription(Symbol symbol, ChartTimeFrame timeFrame)
        {
            var subject = new Subject<Candle>();
            var interval = timeFrame.ToBybitInterval();
            // ToBybitInterval supplies the interval part of the topic,
            // "kline.{interval}.{SYMBOL}".
            var topic = "kline." + interval + "." + symbol.Value.ToUpperInvariant();
            Logger.LogInformation("{MarketType}: Creating WebSocket subscription for {Symbol}, topic={Topic}", MarketTypeLabel, symbol.Value, topic);
            var wsSub = Coordinator.Subscribe(topic, json =>
            {
                var candle = ParseKlineMessage(json);
                // Null means the message was empty or failed to parse, so nothing is emitted for
                // it.
                if (candle != null) subject.OnNext(candle);
            });
            return new CandleStreamEntry(subject, wsSub);
        }

        private void OnKlineUnsubscribed(Symbol symbol, ChartTimeFrame timeFrame)
        {
            var key = (symbol, timeFrame);
            lock (_lock)
            {
                // If the entry has already been removed, the call does nothing.
                if (!_klineSubscriptions.TryGetValue(key, out var sub)) return;
                sub.SubscriberCount--;
                Logger.LogDebug("{MarketType}: Unsubscribed from klines for {Symbol}, remaining subscribers={Count}, timeFrame={TimeFrame}", MarketTypeLabel, symbol.Value, sub.SubscriberCount, timeFrame);
                // The last subscriber's disposal completes the Subject, releases the topic and
                // removes the entry, so a later subscriber creates a new one.
                if (sub.SubscriberCount <= 0)
                {
                    Logger.LogInformation("{MarketType}: No more kline subscribers for {Symbol}, timeFrame={TimeFrame}, disposing WebSocket subscription", MarketTypeLabel, symbol.Value, timeFrame);
                    sub.Subject.OnCompleted();
                    sub.Subject.Dispose();
                    sub.WebSocketSubscription.Dispose();
                    _klineSubscriptions.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns null both for an empty data list and for any exception; the exception case is
        /// also logged.
        /// </summary>
        private Candle? ParseKlineMessage(string json)
        {
            try
            {
                var msg = JsonSerializer.Deserialize<KlineMessage>(json);
                // Only the first element of Data becomes a candle; any further entries in the same
                // message are ignored.
                if (msg?.Data == null || msg.Data.Count == 0) return null;
                return CandleMapper.ToCandle(msg.Data[0]);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "{MarketType}: Error parsing kline message", MarketTypeLabel);
                return null;
            }
        }
    }
}
