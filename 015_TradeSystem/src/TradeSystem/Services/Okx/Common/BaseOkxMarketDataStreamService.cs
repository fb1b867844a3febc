/*
 * Shares OKX push streams among Rx observers by reference counting. Each symbol, or each symbol
 * and timeframe for candles, gets one Subject and one coordinator subscription, created by its
 * first observer and torn down when the last one leaves. Trades and candles use the business
 * coordinator and order books the public one. Trade and candle JSON is parsed inside the
 * coordinator callback and pushed into the subject, while order book JSON is passed to an
 * OrderBookState that publishes the updates and can re-create its own coordinator subscription. A
 * single lock guards all three dictionaries and their subscriber counts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AlgoOrderModels;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Chart;
using TradeSystem.Services.Okx.Streams;

namespace TradeSystem.Services.Okx.Common;

/// <summary>
/// Derived classes supply the two coordinators, the logger and MarketTypeLabel; all subscription
/// bookkeeping lives in this base.
/// </summary>
public abstract class BaseOkxMarketDataStreamService : IMarketDataStreamService
{
    /// <summary>Public-channel stream coordinator (order books).</summary>
    protected readonly IExchangeStreamCoordinator PublicCoordinator;

    /// <summary>Business-channel stream coordinator (trades, candles).</summary>
    protected readonly IExchangeStreamCoordinator BusinessCoordinator;
    protected readonly ILogger Logger;

    /// <summary>Market type label for logging.</summary>
    protected abstract string MarketTypeLabel { get; }

    /// <summary>
    /// One lock covers trades, order books and candles alike. Coordinator Subscribe and Dispose
    /// calls and the Rx subscribe to the subject all run while it is held.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// An entry exists only while at least one observer holds it; the value keeps the subject, the
    /// coordinator handle and the count together.
    /// </summary>
    private readonly Dictionary<Symbol, TradeSubscription> _tradeSubscriptions = new();
    private readonly Dictionary<Symbol, OrderBookSubscription> _orderBookSubscriptions = new();

    // Key: (symbol, timeframe) — one candle subscription per combination
    private readonly Dictionary<(Symbol, ChartTimeFrame), CandleSubscription> _candleSubscriptions = new();

    protected BaseOkxMarketDataStreamService(
        IExchangeStreamCoordinator publicCoordinator,
        IExchangeStreamCoordinator businessCoordinator,
        ILogger logger)
    {
        PublicCoordinator = publicCoordinator;
        BusinessCoordinator = businessCoordinator;
        Logger = logger;
        // MarketTypeLabel is read through the abstract property during base construction, before
        // any derived constructor body has run.
        Logger.LogInformation("[{MarketType}] Market data service ready", MarketTypeLabel);
    }

    // ------------------------------------------------------------------
    // Trades
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public IObservable<Trade> SubscribeTrades(Symbol symbol)
    {
        // Observable.Create runs this delegate once per Subscribe call, so every observer adds
        // exactly one to the count. Its disposal action detaches the observer from the subject
        // before decrementing, so the shared stream closes only after the last observer is gone.
        return Observable.Create<Trade>(observer =>
        {
            var subscription = AddTradeSubscriber(symbol, observer);
            return () =>
            {
                subscription.Dispose();
                RemoveTradeSubscriber(symbol);
            };
        });
    }

    /// <summary>
    /// The first caller for a symbol creates the subject and the coordinator subscription, and
    /// later callers reuse them. For example, two subscriptions to the same symbol open one
    /// business-channel stream with SubscriberCount 2.
    /// </summary>
    private IDisposable AddTradeSubscriber(Symbol symbol, IObserver<Trade> externalObserver)
    {
        lock (_lock)
        {
            if (!_tradeSubscriptions.TryGetValue(symbol, out var subscription))
            {
                var subject = new Subject<Trade>();
                var streamKey = OkxExchangeProtocol.BuildStreamKey(OkxExchangeProtocol.Channels.Trades, symbol.Value);

                // The callback captures the local subject and symbol rather than the dictionary
                // entry, and it takes no lock.
                var wsSubscription = BusinessCoordinator.Subscribe(streamKey, json =>
                {
                    try
                    {
                        // The payload is the whole push message {arg, data}; the fills are its data.
                        var dataPoints = JsonSerializer.Deserialize<TradeMessage>(json)?.Data;
                        // If the payload has no data, the message is dropped without error.
                        if (dataPoints == null) return;

                        // One push can carry several fills. Each is mapped and emitted in order,
                        // and fills the mapper returns as null are skipped.
                        foreach (var dataPoint in dataPoints)
                        {
                            var trade = TradeMapper.ToTrade(dataPoint, symbol);
                            if (trade != null)
                                subject.OnNext(trade);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse or mapping failure is logged and drops the rest of that message,
                        // but fills already emitted from it stay emitted. The subject is never
                        // faulted, so observers keep receiving later pushes.
                        Logger.LogWarning(ex, "[{MarketType}] Failed to parse trade data for {Symbol}", MarketTypeLabel, symbol.Value);
                    }
                });

                subscription = new TradeSubscription(subject, wsSubscription);
                _tradeSubscriptions[symbol] = subscription;
                Logger.LogInformation("[{MarketType}] Created new trade subscription for {Symbol}", MarketTypeLabel, symbol.Value);
            }

            // Incremented for both new and reused entries, so the count equals the number of live
            // observers.
            subscription.SubscriberCount++;
            Logger.LogInformation("[{MarketType}] Added subscriber to {Symbol} (total subscribers: {Count})", MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            // The returned handle detaches only this observer; the shared stream's lifetime is
            // governed by the count.
            return subscription.Subject.Subscribe(externalObserver);
        }
    }

    private void RemoveTradeSubscriber(Symbol symbol)
    {
        lock (_lock)
        {
            // An unknown symbol returns quietly, so a removal after teardown has no effect.
            if (!_tradeSubscriptions.TryGetValue(symbol, out var subscription))
                return;

            subscription.SubscriberCount--;
            Logger.LogInformation("[{MarketType}] Added subscriber to {Symbol} (total subscribers: {Count})", MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            // Teardown disposes the coordinator subscription first so no more pushes reach the
            // subject. It then completes and disposes the subject and removes the entry, so the
            // next subscriber builds a fresh stream.
            if (subscription.SubscriberCount <= 0)
            {
                subscription.WebSocketSubscription.Dispose();
                subscription.Subject.OnCompleted();
                subscription.Subject.Dispose();
                _tradeSubscriptions.Remove(symbol);
                Logger.LogInformation("[{MarketType}] Closed trade subscription for {Symbol} (no more subscribers)", MarketTypeLabel, symbol.Value);
            }
        }
    }

    // ------------------------------------------------------------------
    // Order books
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
    {
        // This has the same reference-counted lifetime as trades: detach from the subject, then
        // decrement and possibly tear down.
        return Observable.Create<OrderBookUpdate>(observer =>
        {
            var subscription = AddOrderBookSubscriber(symbol, observer);
            return () =>
            {
                subscription.Dispose();
                RemoveOrderBookSubscriber(symbol);
            };
        });
    }

    private IDisposable AddOrderBookSubscriber(Symbol symbol, IObserver<OrderBookUpdate> externalObserver)
    {
        lock (_lock)
        {
            if (!_orderBookSubscriptions.TryGetValue(symbol, out var subscription))
            {
                var subject = new Subject<OrderBookUpdate>();

                // The WebSocket subscription is stored in a single-element array so that the
                // reconnection callback can replace it through the same holder.
                var streamKey = OkxExchangeProtocol.BuildStreamKey(OkxExchangeProtocol.Channels.Books, symbol.Value);
                // The holder arrays are captured by the closures and stored in the subscription
                // record, so removal disposes whichever coordinator subscription element 0 holds
                // at that moment, including one replaced later.
                var wsSubHolder = new IDisposable[1];

                // Holder for the sync state, read by the reconnection callback
                var syncHolder = new OrderBookState[1];

                // OrderBookState receives this as a callback. It disposes the current coordinator
                // subscription before opening the new one, so at most one stays live per symbol.
                // The new callback reads through syncHolder, so it does nothing once the slot is
                // empty.
                void SubscribeWebSocket()
                {
                    wsSubHolder[0]?.Dispose();
                    wsSubHolder[0] = PublicCoordinator.Subscribe(streamKey, json =>
                    {
                        syncHolder[0]?.OnStreamEvent(json);
                    });
                }

                // OrderBookState receives the subject and publishes order book updates into it;
                // this service only forwards raw JSON.
                var syncState = new OrderBookState(symbol, subject, SubscribeWebSocket, Logger, MarketTypeLabel);
                syncHolder[0] = syncState;

                // Initial subscription
                wsSubHolder[0] = PublicCoordinator.Subscribe(streamKey, json =>
                {
                    // The first subscription references syncState directly, while resubscriptions
                    // made through SubscribeWebSocket go through the holder.
                    syncState.OnStreamEvent(json);
                });

                // The record keeps the holders, not their contents, so later replacements stay
                // visible to RemoveOrderBookSubscriber and SetOrderBookDepth.
                subscription = new OrderBookSubscription(subject, wsSubHolder, syncHolder);
                _orderBookSubscriptions[symbol] = subscription;
                Logger.LogInformation("[{MarketType}] Created new order book subscription for {Symbol}", MarketTypeLabel, symbol.Value);
            }

            subscription.SubscriberCount++;
            Logger.LogInformation("[{MarketType}] Added subscriber to {Symbol} order book (total subscribers: {Count})", MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            return subscription.Subject.Subscribe(externalObserver);
        }
    }

    private void RemoveOrderBookSubscriber(Symbol symbol)
    {
        lock (_lock)
        {
            if (!_orderBookSubscriptions.TryGetValue(symbol, out var subscription))
                return;

            subscription.SubscriberCount--;
            Logger.LogInformation("[{MarketType}] Added subscriber to {Symbol} order book (total subscribers: {Count})", MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            if (subscription.SubscriberCount <= 0)
            {
                // Stopping the coordinator stream before disposing the state keeps incoming JSON
                // away from a disposed OrderBookState. Null-conditional calls tolerate empty
                // slots.
                subscription.WsSubHolder[0]?.Dispose();
                subscription.SyncHolder[0]?.Dispose();
                subscription.Subject.OnCompleted();
                subscription.Subject.Dispose();
                _orderBookSubscriptions.Remove(symbol);
                Logger.LogInformation("[{MarketType}] Closed order book subscription for {Symbol} (no more subscribers)", MarketTypeLabel, symbol.Value);
            }
        }
    }

    /// <inheritdoc />
    public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
    {
        lock (_lock)
        {
            // With no active order book for the symbol, the call does nothing and the mode is not
            // stored, so a subscription created afterwards does not receive it.
            if (_orderBookSubscriptions.TryGetValue(symbol, out var subscription))
            {
                // The level count for the chosen mode is the one set for OKX.
                var levels = OrderBookDepthConstants.GetLevelsPerSide(mode, OkxExchangeProtocol.Instance.ExchangeId);
                // The level count is pushed into the current OrderBookState; how it is applied is
                // up to that state.
                subscription.SyncHolder[0]?.SetMaxBookLevels(levels);
            }
        }
    }

    // ------------------------------------------------------------------
    // Klines (Candles)
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
    {
        // Candles follow the same pattern, keyed by both symbol and timeframe.
        return Observable.Create<Candle>(observer =>
        {
            var subscription = AddCandleSubscriber(symbol, timeFrame, observer);
            return () =>
            {
                subscription.Dispose();
                RemoveCandleSubscriber(symbol, timeFrame);
            };
        });
    }

    private IDisposable AddCandleSubscriber(Symbol symbol, ChartTimeFrame timeFrame, IObserver<Candle> externalObserver)
    {
        lock (_lock)
        {
            // Because the timeframe is part of the key, one symbol watched at two timeframes opens
            // two separate streams with separate counts.
            var key = (symbol, timeFrame);
            if (!_candleSubscriptions.TryGetValue(key, out var subscription))
            {
                var subject = new Subject<Candle>();
                // The timeframe maps to an OKX channel name, which forms the stream key and also
                // appears in the log.
                var channel = timeFrame.ToOkxChannel();
                var streamKey = OkxExchangeProtocol.BuildStreamKey(channel, symbol.Value);

                // Candle channel is on the business endpoint — use BusinessCoordinator, not PublicCoordinator
                var wsSubscription = BusinessCoordinator.Subscribe(streamKey, json =>
                {
                    try
                    {
                        // The payload is the whole push message {arg, data}; the rows are its data.
                        var dataPoints = JsonSerializer.Deserialize<CandleMessage>(json)?.Data;
                        // A message with a null or empty data list is dropped without error.
                        if (dataPoints == null || dataPoints.Count == 0) return;

                        // Only the first row is mapped. If a push carries three rows, rows two and
                        // three are ignored, and a null mapping result emits nothing.
                        var candle = CandleMapper.ToCandle(dataPoints[0]);
                        if (candle != null)
                        {
                            subject.OnNext(candle);
                        }
                    }
                    catch (Exception ex)
                    {
                        // As with trades, failures are logged and the subject stays open for later
                        // pushes.
                        Logger.LogWarning(ex, "[{MarketType}] Failed to parse candle data for {Symbol}", MarketTypeLabel, symbol.Value);
                    }
                });

                subscription = new CandleSubscription(subject, wsSubscription);
                _candleSubscriptions[key] = subscription;
                Logger.LogInformation("[{MarketType}] Created new candle subscription for {Symbol}@{Channel}", MarketTypeLabel, symbol.Value, channel);
            }

            subscription.SubscriberCount++;
            Logger.LogInformation("[{MarketType}] Added subscriber to {Symbol} candles (total subscribers: {Count})", MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            // The returned handle is disposed before RemoveCandleSubscriber runs.
            return subscription.Subject.Subscribe(externalObserver);
        }
    }

    private void RemoveCandleSubscriber(Symbol symbol, ChartTimeFrame timeFrame)
    {
        lock (_lock)
        {
            var key = (symbol, timeFrame);
            if (!_candleSubscriptions.TryGetValue(key, out var subscription))
                return;

            // The decrement pairs with the increment in AddCandleSubscriber.
            subscription.SubscriberCount--;
            Logger.LogInformation("[{MarketType}] Added subscriber to {Symbol} candles (total subscribers: {Count})", MarketTypeLabel, symbol.Value, subscription.SubscriberCount);

            // At zero the coordinator stream closes first, and the key is removed so a later
            // Subscribe starts over.
            if (subscription.SubscriberCount <= 0)
            {
                subscription.WebSocketSubscription.Dispose();
                subscription.Subject.OnCompleted();
                subscription.Subject.Dispose();
                _candleSubscriptions.Remove(key);
                Logger.LogInformation("[{MarketType}] Closed candle subscription for {Symbol} (no more subscribers)", MarketTypeLabel, symbol.Value);
            }
        }
    }

    // ------------------------------------------------------------------
    // Subscription state types
    // ------------------------------------------------------------------

    private sealed class TradeSubscription
    {
        /// <summary>
        /// The subject fans one coordinator stream out to every trade observer of the symbol.
        /// </summary>
        private readonly Subject<Trade> _subject;
        /// <summary>
        /// This coordinator handle is disposed once, when the count reaches zero.
        /// </summary>
        private readonly IDisposable _subscription;
        private int _subscriberCount;

        public TradeSubscription(Subject<Trade> subject, IDisposable subscription)
        {
            _subject = subject;
            _subscription = subscription;
        }

        public Subject<Trade> Subject => _subject;
        public IDisposable WebSocketSubscription => _subscription;
        /// <summary>
        /// A plain int: it is read and written only inside _lock by the enclosing service.
        /// </summary>
        public int SubscriberCount { get => _subscriberCount; set => _subscriberCount = value; }
    }

    /// <summary>
    /// Unlike the other two records, this one keeps mutable one-slot holders, because the
    /// coordinator subscription can be replaced after creation.
    /// </summary>
    private sealed class OrderBookSubscription
    {
        private readonly Subject<OrderBookUpdate> _subject;
        private readonly IDisposable[] _wsSubHolder;
        /// <summary>
        /// The slot is nullable so callbacks and teardown can test it with null-conditional calls.
        /// </summary>
        private readonly OrderBookState?[] _syncHolder;
        private int _subscriberCount;

        public OrderBookSubscription(
            Subject<OrderBookUpdate> subject,
            IDisposable[] wsSubHolder,
            OrderBookState?[] syncHolder)
        {
            _subject = subject;
            _wsSubHolder = wsSubHolder;
            _syncHolder = syncHolder;
        }

        public Subject<OrderBookUpdate> Subject => _subject;
        public IDisposable[] WsSubHolder => _wsSubHolder;
        public OrderBookState?[] SyncHolder => _syncHolder;
        /// <summary>
        /// Read and written only under the enclosing service's lock.
        /// </summary>
        public int SubscriberCount { get => _subscriberCount; set => _subscriberCount = value; }
    }

    /// <summary>
    /// Holds one candle stream per symbol and timeframe key.
    /// </summary>
    private sealed class CandleSubscription
    {
        private readonly Subject<Candle> _subject;
        private readonly IDisposable _subscription;
        private int _subscriberCount;

        public CandleSubscription(Subject<Candle> subject, IDisposable subscription)
        {
            _subject = subject;
            _subscription = subscription;
        }

        public Subject<Candle> Subject => _subject;
        public IDisposable WebSocketSubscription => _subscription;
        /// <summary>
        /// Read and written only under the enclosing service's lock.
        /// </summary>
        public int SubscriberCount { get => _subscriberCount; set => _subscriberCount = value; }
    }
}
