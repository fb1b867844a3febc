/*
 * Shares one exchange stream per symbol, or per symbol and timeframe for klines, among any number
 * of Rx subscribers, and feeds it decoded trades, order book updates or candles. Each public
 * Subscribe method returns a lazy observable. On subscribe it takes the lock, creates or reuses an
 * entry holding a Subject and the coordinator subscription, and increments the entry's count.
 * Coordinator callbacks parse raw JSON and push the results into that Subject. On dispose the
 * observer is detached first and the count then drops; an entry that reaches zero is completed,
 * disposed and removed, so a later subscribe starts a fresh stream.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Базовый сервис потоков рыночных данных BingX для фьючерсов и спота.
/// Генерирует отдельные логи для спота и фьючерсов.
/// </summary>
public abstract class BaseBingXMarketDataStreamService : IMarketDataStreamService
{
    /// <summary>
    /// Supplies raw message subscriptions by stream name; every entry keeps the IDisposable it
    /// returns and disposes it when its last subscriber leaves.
    /// </summary>
    protected readonly IExchangeStreamCoordinator Coordinator;
    protected readonly ILogger Logger;

    /// <summary>
    /// Passed to the kline interval conversion, so the kline stream name depends on it together
    /// with the timeframe.
    /// </summary>
    protected abstract bool IsSpot { get; }
    protected abstract string MarketTypeLabel { get; }

    /// <summary>
    /// Guards all three dictionaries and every entry's SubscriberCount; entry creation, including
    /// the coordinator subscribe call, runs while it is held.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<Symbol, TradeStreamEntry> _tradeStreams = new();
    private readonly Dictionary<Symbol, OrderBookStreamEntry> _orderBookStreams = new();
    /// <summary>
    /// Keyed by the symbol and timeframe pair, so one symbol at 1m and at 5m gives two entries with
    /// two coordinator subscriptions, while two 1m subscribers share one.
    /// </summary>
    private readonly Dictionary<(Symbol, ChartTimeFrame), KlineStreamEntry> _klineStreams = new();

    protected BaseBingXMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger logger)
    {
        Coordinator = coordinator;
        Logger = logger;
        Logger.LogInformation("[Service] [BingX] [{MarketType}] MarketDataStreamService initialized (coordinator-based)", MarketTypeLabel);
    }

    #region Trades

    public IObservable<Trade> SubscribeTrades(Symbol symbol)
    {
        Logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] SubscribeTrades requested", MarketTypeLabel, symbol.Value);

        // Nothing is subscribed until an observer subscribes; each subscription adds one to the
        // shared entry's count, and its disposal removes one.
        return Observable.Create<Trade>(observer =>
        {
            var subscription = SubscribeToTradeStream(symbol, observer);
            return Disposable.Create(() =>
            {
                // The observer is detached before the count update, so the Subject completed
                // during teardown no longer carries this subscriber.
                subscription.Dispose();
                UnsubscribeFromTradeStream(symbol);
            });
        });
    }

    private IDisposable SubscribeToTradeStream(Symbol symbol, IObserver<Trade> observer)
    {
        lock (_sync)
        {
            // The first subscriber for a symbol creates the entry; later ones reuse its Subject
            // and coordinator subscription.
            if (!_tradeStreams.TryGetValue(symbol, out var entry))
            {
                entry = CreateTradeStreamEntry(symbol);
                _tradeStreams[symbol] = entry;
            }
            entry.SubscriberCount++;
            // Attaching inside the lock keeps the entry from being torn down between lookup and
            // attach.
            return entry.Subject.Subscribe(observer);
        }
    }

    private TradeStreamEntry CreateTradeStreamEntry(Symbol symbol)
    {
        var subject = new Subject<Trade>();
        var stream = $"{symbol.Value}@trade";
        Logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] Creating trades stream entry, stream: {Stream}",
            MarketTypeLabel, symbol.Value, stream);

        // One message can carry several trades, and each is pushed in order; a message that fails
        // to parse yields an empty list, so nothing is emitted and the stream stays open.
        var wsSub = Coordinator.Subscribe(stream, json =>
        {
            var trades = ParseTrades(json);
            foreach (var t in trades)
                subject.OnNext(t);
        });

        return new TradeStreamEntry(subject, wsSub);
    }

    private void UnsubscribeFromTradeStream(Symbol symbol)
    {
        lock (_sync)
        {
            // A symbol with no entry, such as one already removed, is ignored.
            if (!_tradeStreams.TryGetValue(symbol, out var entry)) return;
            entry.SubscriberCount--;
            // With two subscribers, the first disposal leaves a count of 1 and keeps the stream;
            // the second brings it to 0 and tears it down.
            if (entry.SubscriberCount <= 0)
            {
                // Completing before Dispose ends the Subject normally; the coordinator
                // subscription is released after that, and the entry is removed so the next
                // subscribe builds a new one.
                entry.Subject.OnCompleted();
                entry.Subject.Dispose();
                entry.WebSocketSubscription.Dispose();
                _tradeStreams.Remove(symbol);
            }
        }
    }

    private IReadOnlyList<Trade> ParseTrades(string json)
    {
        try
        {
            return Mapping.BingXTradeMapper.Map(json);
        }
        catch (Exception ex)
        {
            // Only the first 300 characters are logged: a 1,000-character message logs 300 of
            // them, while a 120-character one is logged whole.
            var preview = json.Length > 300 ? json[..300] : json;
            Logger.LogWarning(ex, "[Service] [BingX] [{MarketType}] Failed to parse trade message: {Error}. Preview: {Preview}",
                MarketTypeLabel, ex.Message, preview);
            return Array.Empty<Trade>();
        }
    }

    #endregion

    #region OrderBook

    public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
    {
        Logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] SubscribeOrderBook requested", MarketTypeLabel, symbol.Value);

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

    /// <summary>
    /// Builds the order book entry around a synchronizer that receives every incrDepth message and
    /// publishes into the Subject.
    /// </summary>
    private OrderBookStreamEntry CreateOrderBookStreamEntry(Symbol symbol)
    {
        var subject = new Subject<OrderBookUpdate>();
        var stream = $"{symbol.Value}@incrDepth";
        // A one-slot array gives the resubscribe callback, this method and the entry the same
        // mutable slot, so a subscription replaced by the callback is the one disposed on
        // teardown.
        IDisposable?[] wsSubHolder = [null];
        // Lets the callback refer to the synchronizer being constructed with it; the slot is
        // filled as soon as the constructor returns.
        BingXOrderBookSynchronizer[] syncHolder = new BingXOrderBookSynchronizer[1];

        syncHolder[0] = new BingXOrderBookSynchronizer(
            symbol,
            subject,
            () =>
            {
                // When the synchronizer invokes this callback, the current coordinator
                // subscription is disposed and replaced by a fresh one to the same stream name,
                // routed to the same synchronizer.
                wsSubHolder[0]?.Dispose();
                wsSubHolder[0] = Coordinator.Subscribe(stream, json => syncHolder[0].OnMessage(json));
            },
            Logger,
            MarketTypeLabel);

        var synchronizer = syncHolder[0];

        Logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] Creating orderbook stream entry, stream: {Stream}",
            MarketTypeLabel, symbol.Value, stream);

        // The initial subscription starts only after the synchronizer exists, so no message can
        // reach an unfilled slot.
        wsSubHolder[0] = Coordinator.Subscribe(stream, json => synchronizer.OnMessage(json));

        return new OrderBookStreamEntry(subject, wsSubHolder, synchronizer);
    }

    private void UnsubscribeFromOrderBookStream(Symbol symbol)
    {
        lock (_sync)
        {
            if (!_orderBookStreams.TryGetValue(symbol, out var entry)) return;
            entry.SubscriberCount--;
            if (entry.SubscriberCount <= 0)
            {
                entry.Subject.OnCompleted();
                entry.Subject.Dispose();
                // Disposes whichever subscription the slot holds now, which may be a replacement
                // made by the callback; the synchronizer is stopped afterwards.
                entry.WsSubHolder[0]?.Dispose();
                entry.Synchronizer.Stop();
                _orderBookStreams.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// Задаёт количество уровней стакана для эмита в GUI для указанного инструмента.
    /// Synchronizer всегда хранит полный стакан внутри; эмитим только запрошенное количество уровней.
    /// </summary>
    public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
    {
        lock (_sync)
        {
            // Applies only to an existing entry; with no active order book stream for the symbol,
            // the call does nothing and the value is not kept for a later subscription.
            if (_orderBookStreams.TryGetValue(symbol, out var entry))
            {
                // The mode becomes a per-side level count for the exchange name given here, and
                // the synchronizer limits what it emits to that count.
                int levelsPerSide = OrderBookDepthConstants.GetLevelsPerSide(mode, "BingX");
                entry.Synchronizer.SetMaxEmitLevels(levelsPerSide);
                Logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] OrderBook depth: {Mode} ({Levels} levels)",
                    MarketTypeLabel, symbol.Value, mode, levelsPerSide);
            }
        }
    }

    #endregion

    #region Klines

    public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
    {
        Logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] SubscribeKlines requested, timeFrame={TimeFrame}",
            MarketTypeLabel, symbol.Value, timeFrame);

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
        // The same tuple key is built on unsubscribe, so both paths resolve the same entry.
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
        // The interval text comes from the timeframe and IsSpot and is appended to give a stream
        // name of the form symbol@kline_interval.
        var interval = timeFrame.ToBingXInterval(IsSpot);
        var stream = $"{symbol.Value}@kline_{interval}";
        Logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] Creating kline stream entry, stream: {Stream}",
            MarketTypeLabel, symbol.Value, stream);

        var wsSub = Coordinator.Subscribe(stream, json =>
        {
            var candle = ParseKline(json);
            // A null result, including the one returned on a parse failure, is skipped and the
            // Subject keeps running.
            if (candle != null) subject.OnNext(candle);
        });

        return new KlineStreamEntry(subject, wsSub);
    }

    private void UnsubscribeFromKlineStream(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var key = (symbol, timeFrame);
        lock (_sync)
        {
            if (!_klineStreams.TryGetValue(key, out var entry)) return;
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

    private Candle? ParseKline(string json)
    {
        try
        {
            return Mapping.BingXKlineMapper.Map(json);
        }
        catch (Exception ex)
        {
            var preview = json.Length > 300 ? json[..300] : json;
            Logger.LogWarning(ex, "[Service] [BingX] [{MarketType}] Failed to parse kline message: {Error}. Preview: {Preview}",
                MarketTypeLabel, ex.Message, preview);
            // The exception is logged and swallowed here, so the coordinator callback does not
            // throw for a malformed kline message.
            return null;
        }
    }

    #endregion

    #region Entry Classes

    /// <summary>
    /// Ties one Subject to the coordinator subscription feeding it; SubscriberCount is read and
    /// changed only under the service lock.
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
    /// Holds the subscription slot rather than a subscription, because the synchronizer's callback
    /// can replace the subscription after the entry is built.
    /// </summary>
    private sealed class OrderBookStreamEntry
    {
        public Subject<OrderBookUpdate> Subject { get; }
        public IDisposable?[] WsSubHolder { get; }
        public BingXOrderBookSynchronizer Synchronizer { get; }
        public int SubscriberCount { get; set; }

        public OrderBookStreamEntry(
            Subject<OrderBookUpdate> subject,
            IDisposable?[] wsSubHolder,
            BingXOrderBookSynchronizer synchronizer)
        {
            Subject = subject;
            WsSubHolder = wsSubHolder;
            Synchronizer = synchronizer;
            SubscriberCount = 0;
        }
    }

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

    #endregion
}
