/*
 * Shares Gate.io WebSocket market-data feeds (trades, order book, candles) among any number of Rx
 * subscribers, with one coordinator subscription per symbol, or per symbol and timeframe for
 * candles. Each public Subscribe method returns a lazy observable. Subscribing to it creates or
 * reuses an entry holding a Subject and the coordinator subscription, and raises the entry's
 * subscriber count; disposing lowers the count and tears the entry down at zero. Trade and candle
 * callbacks parse the raw JSON and push the result into the entry's Subject, while order-book
 * messages go through a synchronizer that feeds the Subject itself. The three dictionaries and
 * every count change are guarded by the single _sync lock; subclasses supply the channel prefix,
 * the spot flag and the log label.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.GateIo.Common.Mapping;
using TradeSystem.Services.GateIo.Streams;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Базовый сервис рыночных данных Gate.io (спот/фьючерсы). Маппер и канал kline — через
/// <see cref="IsSpot"/>; префиксы WS-каналов и подписи логов задаются подклассами.
/// </summary>
public abstract class BaseGateIoMarketDataStreamService : IMarketDataStreamService
{
    protected readonly IExchangeStreamCoordinator Coordinator;
    protected readonly ILogger Logger;

    protected abstract string ChannelPrefix { get; }
    protected abstract bool IsSpot { get; }
    protected abstract string MarketTypeLabel { get; }

    /// <summary>
    /// Guards all three dictionaries and every SubscriberCount. Entry creation and the coordinator
    /// Subscribe call run under it, so two concurrent first subscribers to one symbol still share
    /// one entry and one feed.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<Symbol, TradeStreamEntry> _tradeStreams = new();
    private readonly Dictionary<Symbol, OrderBookStreamEntry> _orderBookStreams = new();
    /// <summary>
    /// Candles are keyed by symbol and timeframe together, so one symbol on 1m and on 5m gets two
    /// separate feeds with separate counts.
    /// </summary>
    private readonly Dictionary<(Symbol Symbol, ChartTimeFrame TimeFrame), KlineStreamEntry> _klineStreams = new();

    protected BaseGateIoMarketDataStreamService(IExchangeStreamCoordinator coordinator, ILogger logger)
    {
        Coordinator = coordinator;
        Logger = logger;
        // MarketTypeLabel is read here in the base constructor, before any subclass constructor
        // body runs, so its value must not depend on state that constructor sets.
        Logger.LogInformation("[Service] [GateIo] [{MarketType}] MarketDataStreamService initialized (coordinator-based)", MarketTypeLabel);
    }

    // ==================== TRADES ====================

    public IObservable<Trade> SubscribeTrades(Symbol symbol)
    {
        Logger.LogInformation("[Service] [GateIo] [{MarketType}] [{Symbol}] SubscribeTrades requested", MarketTypeLabel, symbol.Value);
        // Nothing is created until the observable is subscribed. Each subscription counts once,
        // and its disposal first detaches the observer from the Subject and then releases the
        // count.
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
            if (!_tradeStreams.TryGetValue(symbol, out var stream))
            {
                stream = CreateTradeStreamEntry(symbol);
                _tradeStreams[symbol] = stream;
            }

            stream.SubscriberCount++;
            // The returned handle detaches only this observer; the shared feed stays alive until
            // the last subscriber releases its count.
            return stream.Subject.Subscribe(observer);
        }
    }

    private TradeStreamEntry CreateTradeStreamEntry(Symbol symbol)
    {
        var subject = new Subject<Trade>();
        var stream = GateIoStreamKeys.Trades(ChannelPrefix, symbol.Value);
        Logger.LogInformation("[Service] [GateIo] [{MarketType}] [{Symbol}] Creating trades stream entry, stream: {Stream}", MarketTypeLabel, symbol.Value, stream);

        // The callback captures the local subject rather than the dictionary entry, so it always
        // pushes into this entry's Subject. A single message can yield several trades or none.
        var wsSub = Coordinator.Subscribe(stream, json =>
        {
            foreach (var trade in ParseTrades(json))
                subject.OnNext(trade);
        });

        return new TradeStreamEntry(subject, wsSub);
    }

    private void UnsubscribeFromTradeStream(Symbol symbol)
    {
        lock (_sync)
        {
            // A missing entry means the feed was already torn down, so an extra unsubscribe does
            // nothing.
            if (!_tradeStreams.TryGetValue(symbol, out var stream))
                return;

            stream.SubscriberCount--;
            // At zero the Subject is completed and disposed, the coordinator subscription is
            // released, and the entry is removed, so the next subscriber builds a fresh feed.
            if (stream.SubscriberCount <= 0)
            {
                stream.Subject.OnCompleted();
                stream.Subject.Dispose();
                stream.WebSocketSubscription.Dispose();
                _tradeStreams.Remove(symbol);
            }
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

    /// <summary>
    /// Mapping errors are logged with at most the first 300 characters of the message and turned
    /// into an empty list, so a malformed frame emits nothing and does not throw into the
    /// coordinator callback.
    /// </summary>
    private IReadOnlyList<Trade> ParseTrades(string json)
    {
        try
        {
            return GateIoTradeMapper.MapWs(json);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [GateIo] [{MarketType}] Failed to parse trade message: {Error}. Preview: {Preview}", MarketTypeLabel, ex.Message, json.Length > 300 ? json.Substring(0, 300) : json);
            return Array.Empty<Trade>();
        }
    }

    // ==================== ORDER BOOK ====================

    public IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol)
    {
        Logger.LogInformation("[Service] [GateIo] [{MarketType}] [{Symbol}] SubscribeOrderBook requested", MarketTypeLabel, symbol.Value);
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
            if (!_orderBookStreams.TryGetValue(symbol, out var stream))
            {
                stream = CreateOrderBookStreamEntry(symbol);
                _orderBookStreams[symbol] = stream;
            }

            stream.SubscriberCount++;
            return stream.Subject.Subscribe(observer);
        }
    }

    private OrderBookStreamEntry CreateOrderBookStreamEntry(Symbol symbol)
    {
        var subject = new Subject<OrderBookUpdate>();

        // Начальная глубина берётся из режима по умолчанию для биржи.
        var mode = OrderBookDepthConstants.GetDefaultMode("GateIo");
        var levels = OrderBookDepthConstants.GetLevelsPerSide(mode, "GateIo");

        // The entry is built before the synchronizer because the synchronizer's resubscribe
        // callback closes over this same entry.
        var entry = new OrderBookStreamEntry(subject, ChannelLevelFor(levels));
        // The synchronizer, not this class, pushes order-book updates into the subject. The
        // callback lets it re-subscribe this entry on whatever ChannelLevel the entry holds at
        // that moment.
        entry.Synchronizer = new GateIoOrderBookSynchronizer(symbol, subject,
            () => Resubscribe(entry, symbol), Logger, MarketTypeLabel);
        entry.Synchronizer.SetMaxEmitLevels(levels);
        Logger.LogInformation("[Service] [GateIo] [{MarketType}] [{Symbol}] Creating orderbook stream entry, level: {Level}", MarketTypeLabel, symbol.Value, entry.ChannelLevel);

        // Synchronizer must already be assigned here, because Resubscribe captures it for the
        // coordinator callback.
        Resubscribe(entry, symbol);
        return entry;
    }

    /// <summary>Переподписывает поток стакана на текущий channel-level (старый отписывается).</summary>
    private void Resubscribe(OrderBookStreamEntry entry, Symbol symbol)
    {
        // The stream key is rebuilt from ChannelLevel on each call, so setting ChannelLevel first
        // and then calling this moves the feed to the new channel.
        var stream = GateIoStreamKeys.OrderBook(ChannelPrefix, symbol.Value, entry.ChannelLevel);
        var synchronizer = entry.Synchronizer;
        // The old coordinator subscription is released before the new one is made, so each entry
        // has only one feed delivering into the synchronizer. On the first call WsSubscription is
        // still null.
        entry.WsSubscription?.Dispose();
        entry.WsSubscription = Coordinator.Subscribe(stream, json => synchronizer.OnMessage(json));
    }

    private void UnsubscribeFromOrderBookStream(Symbol symbol)
    {
        lock (_sync)
        {
            if (!_orderBookStreams.TryGetValue(symbol, out var stream))
                return;

            stream.SubscriberCount--;
            if (stream.SubscriberCount <= 0)
            {
                stream.Subject.OnCompleted();
                stream.Subject.Dispose();
                stream.WsSubscription?.Dispose();
                // Order-book teardown also stops the synchronizer, in addition to the subject and
                // the coordinator subscription.
                stream.Synchronizer?.Stop();
                _orderBookStreams.Remove(symbol);
            }
        }
    }

    private sealed class OrderBookStreamEntry
    {
        public Subject<OrderBookUpdate> Subject { get; }
        public IDisposable? WsSubscription { get; set; }
        /// <summary>
        /// Assigned right after construction in CreateOrderBookStreamEntry, hence the
        /// null-forgiving initializer.
        /// </summary>
        public GateIoOrderBookSynchronizer Synchronizer { get; set; } = null!;
        /// <summary>
        /// Holds 50 or 400 as returned by ChannelLevelFor. After creation it is changed only by
        /// SetOrderBookDepth.
        /// </summary>
        public int ChannelLevel { get; set; }
        public int SubscriberCount { get; set; }

        public OrderBookStreamEntry(Subject<OrderBookUpdate> subject, int channelLevel)
        {
            Subject = subject;
            ChannelLevel = channelLevel;
            SubscriberCount = 0;
        }
    }

    /// <summary>Применяет выбранную глубину стакана: ограничивает число выдаваемых уровней и при смене канала переподписывается.</summary>
    public void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode)
    {
        lock (_sync)
        {
            // Depth can only be changed on an active stream; a call for an unsubscribed symbol is
            // ignored and is not kept for a later subscription.
            if (!_orderBookStreams.TryGetValue(symbol, out var stream))
                return;

            var levels = OrderBookDepthConstants.GetLevelsPerSide(mode, "GateIo");
            var newLevel = ChannelLevelFor(levels);
            // The emit cap is updated on every call, even when the channel stays the same. For
            // example, going from 20 to 50 levels keeps channel 50 and only emits more levels.
            stream.Synchronizer.SetMaxEmitLevels(levels);
            Logger.LogInformation("[Service] [GateIo] [{MarketType}] [{Symbol}] OrderBook depth: {Mode} ({Levels} levels, channel {Channel})", MarketTypeLabel, symbol.Value, mode, levels, newLevel);

            // The channel changes only when the level count crosses 50, such as 50 to 100. The
            // synchronizer is reset before re-subscribing so it starts from a clean state on the
            // new channel.
            if (newLevel != stream.ChannelLevel)
            {
                stream.ChannelLevel = newLevel;
                stream.Synchronizer.Reset();
                Resubscribe(stream, symbol);
            }
        }
    }

    /// <summary>Канал стакана Gate.io: до 50 уровней → levels50, больше → levels400.</summary>
    private static int ChannelLevelFor(int levels) => levels > 50 ? 400 : 50;

    // ==================== KLINES ====================

    public IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame)
    {
        Logger.LogInformation("[Service] [GateIo] [{MarketType}] [{Symbol}] SubscribeKlines requested, timeFrame={TimeFrame}", MarketTypeLabel, symbol.Value, timeFrame);
        // Uses the same lazy, reference-counted pattern as trades, keyed by the symbol and
        // timeframe pair.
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
            if (!_klineStreams.TryGetValue(key, out var stream))
            {
                stream = CreateKlineStreamEntry(symbol, timeFrame);
                _klineStreams[key] = stream;
            }

            stream.SubscriberCount++;
            return stream.Subject.Subscribe(observer);
        }
    }

    private KlineStreamEntry CreateKlineStreamEntry(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var subject = new Subject<Candle>();
        // Timeframes without a Gate.io mapping fall back to the one-minute interval.
        var interval = timeFrame.ToGateIoInterval();
        var stream = GateIoStreamKeys.Candlesticks(ChannelPrefix, interval, symbol.Value);
        Logger.LogInformation("[Service] [GateIo] [{MarketType}] [{Symbol}] Creating kline stream entry, stream: {Stream}", MarketTypeLabel, symbol.Value, stream);

        // A message yields at most one candle; a null from ParseKline is skipped instead of being
        // pushed.
        var wsSub = Coordinator.Subscribe(stream, json =>
        {
            var candle = ParseKline(json);
            if (candle is not null) subject.OnNext(candle);
        });

        return new KlineStreamEntry(subject, wsSub);
    }

    private void UnsubscribeFromKlineStream(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var key = (symbol, timeFrame);
        lock (_sync)
        {
            if (!_klineStreams.TryGetValue(key, out var stream))
                return;

            stream.SubscriberCount--;
            if (stream.SubscriberCount <= 0)
            {
                stream.Subject.OnCompleted();
                stream.Subject.Dispose();
                stream.WebSocketSubscription.Dispose();
                _klineStreams.Remove(key);
            }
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

    private Candle? ParseKline(string json)
    {
        try
        {
            // IsSpot selects the spot or futures message layout. The mapper's extra out value is
            // discarded here.
            return GateIoKlineMapper.MapWs(json, IsSpot, out _);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [GateIo] [{MarketType}] Failed to parse kline message: {Error}. Preview: {Preview}", MarketTypeLabel, ex.Message, json.Length > 300 ? json.Substring(0, 300) : json);
            // A parse failure is logged with a 300-character preview and returns null, which the
            // callback treats as no candle.
            return null;
        }
    }
}
