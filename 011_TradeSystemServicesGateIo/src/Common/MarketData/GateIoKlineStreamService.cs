/*
 * Merges the kline subscriptions of all screener windows into one bulk subscription on the stream
 * coordinator. It republishes each incoming candle as a KlineUpdate on a single shared Subject.
 * KlineSubscriberTracker is built with ApplySubscriptions as its callback and passes it the
 * combined set of keys. That method turns the keys into stream names with per-stream handlers,
 * then creates, updates or disposes the one IBulkSubscription under a lock. Each handler parses
 * the WebSocket JSON in HandleCandle and pushes the result to Stream. Dispose drops the
 * subscription and completes the stream.
 */
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.GateIo.Common.Mapping;
using TradeSystem.Services.GateIo.Streams;

namespace TradeSystem.Services.GateIo.Common.MarketData;

/// <summary>
/// Поток свечей для скринера: подписки всех окон объединяются в одну общую
/// подписку координатора потоков.
/// </summary>
public sealed class GateIoKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly bool _isSpot;
    private readonly string _prefix;
    private readonly string _logTag;
    private readonly ILogger<GateIoKlineStreamService> _logger;
    private readonly KlineSubscriberTracker _tracker;

    public string ExchangeId => "GateIo";
    public MarketType MarketType { get; }

    public IObservable<KlineUpdate> Stream => _subject;
    private readonly Subject<KlineUpdate> _subject = new();

    private readonly object _sync = new();
    private HashSet<string> _appliedStreams = new(StringComparer.OrdinalIgnoreCase);
    private IBulkSubscription? _bulkSubscription;

    public GateIoKlineStreamService(
        IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        ILogger<GateIoKlineStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _isSpot = marketType == MarketType.Spot;
        _prefix = _isSpot ? "spot" : "futures";
        _logTag = _isSpot ? "Spot" : "Futures";
        _logger = logger;
        _tracker = new KlineSubscriberTracker(ApplySubscriptions);
    }

    public IKlineSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>
    /// Timeframes without a mapping return null, and ApplySubscriptions skips them, so such keys
    /// never reach the coordinator.
    /// </summary>
    private static string? Interval(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => "1m",
        ScreenerTimeFrame.M5 => "5m",
        ScreenerTimeFrame.M15 => "15m",
        ScreenerTimeFrame.H1 => "1h",
        ScreenerTimeFrame.H4 => "4h",
        _ => null,
    };

    private void ApplySubscriptions(IReadOnlyCollection<KlineKey> union)
    {
        var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys that map to the same stream name overwrite one another here, so each stream gets
        // one handler.
        var handlers = new Dictionary<string, Action<string>>();
        foreach (var key in union)
        {
            if (Interval(key.TimeFrame) is not { } interval)
                continue;

            var stream = GateIoStreamKeys.Candlesticks(_prefix, interval, key.Symbol);
            next.Add(stream);

            // Копии инструмента и таймфрейма для замыкания обработчика.
            var symbol = key.Symbol;
            var tf = key.TimeFrame;
            handlers[stream] = json => HandleCandle(symbol, tf, json);
        }

        // Names and handlers are built outside the lock. Only the swap of the bulk subscription
        // and the applied set is serialized between concurrent calls.
        lock (_sync)
        {
            _logger.LogInformation(
                "[Service] [Screener] [GateIo] [{Tag}] [Kline] ApplySubscriptions: было={Old}, стало={New}",
                _logTag, _appliedStreams.Count, next.Count);

            // Пустой набор — отписка; иначе создание или обновление общей подписки.
            if (next.Count == 0)
            {
                // After an empty set, the next non-empty set builds a new subscription through
                // SubscribeMany instead of reusing the disposed one.
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else if (_bulkSubscription is null)
                _bulkSubscription = _coordinator.SubscribeMany(handlers);
            else
                _bulkSubscription.Update(handlers);

            // In the code shown, this set is used only for the before/after counts in the log and
            // is cleared on Dispose.
            _appliedStreams = next;
        }
    }

    private void HandleCandle(string symbol, ScreenerTimeFrame tf, string json)
    {
        try
        {
            // Volume comes back through the out parameter, separately from the candle, and a null
            // candle means the message is ignored.
            var candle = GateIoKlineMapper.MapWs(json, _isSpot, out var volume);
            if (candle is null)
                return;

            var u = new KlineUpdate(
                ExchangeId,
                MarketType,
                symbol,
                tf,
                candle.Open,
                candle.Close,
                candle.High,
                candle.Low,
                volume,
                null);
            _subject.OnNext(u);
        }
        catch (Exception ex)
        {
            // A malformed message is logged here instead of being thrown out of the coordinator's
            // handler.
            _logger.LogWarning(ex, "[Service] [Screener] [GateIo] [{Tag}] [Kline] Ошибка обработки", _logTag);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _appliedStreams.Clear();
        }
        // OnCompleted is sent after the subscription is released, so observers see the end of the
        // stream before the Subject is disposed.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
