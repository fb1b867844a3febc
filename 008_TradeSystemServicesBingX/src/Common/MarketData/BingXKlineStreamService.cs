using System.Collections.Immutable;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.BingX.Common.MarketData;

/// <summary>
/// Kline-поток BingX для скринера: подписки <c>{sym}@kline_{interval}</c> только на запрошенные подписчиками
/// пары символ/таймфрейм, обновления текущей свечи публикуются в общий <see cref="Stream"/>.
/// Спот присылает <c>data.K{o,h,l,c,v,q,n}</c>, фьючерсы — <c>data[{o,h,l,c,v,T}]</c>.
/// </summary>
public sealed class BingXKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly ILogger _logger;
    private readonly KlineSubscriberTracker _tracker;
    private readonly Action<string> _onMessageDelegate;
    private readonly Subject<KlineUpdate> _subject = new();
    private readonly object _sync = new();
    private IBulkSubscription? _bulkSubscription;
    private ImmutableDictionary<string, KlineKey> _streamToKey =
        ImmutableDictionary<string, KlineKey>.Empty.WithComparers(StringComparer.OrdinalIgnoreCase);

    public string ExchangeId => BingXExchange.Id;

    public MarketType MarketType { get; }

    public IObservable<KlineUpdate> Stream => _subject;

    public BingXKlineStreamService(IExchangeStreamCoordinator coordinator, MarketType marketType, ILogger logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _logger = logger;
        _onMessageDelegate = OnMessage;
        _tracker = new KlineSubscriberTracker(ApplySubscriptions);
    }

    public IKlineSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>Таймфрейм скринера → таймфрейм графика; секундных и суточного потоков у BingX нет.</summary>
    private static ChartTimeFrame? ToChartTimeFrame(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => ChartTimeFrame.OneMinute,
        ScreenerTimeFrame.M5 => ChartTimeFrame.FiveMinutes,
        ScreenerTimeFrame.M15 => ChartTimeFrame.FifteenMinutes,
        ScreenerTimeFrame.H1 => ChartTimeFrame.OneHour,
        ScreenerTimeFrame.H4 => ChartTimeFrame.FourHours,
        _ => null
    };

    private void ApplySubscriptions(IReadOnlyCollection<KlineKey> union)
    {
        var mapping = ImmutableDictionary.CreateBuilder<string, KlineKey>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in union)
        {
            if (ToChartTimeFrame(key.TimeFrame) is not { } chartTf) continue;
            mapping[$"{key.Symbol}@kline_{chartTf.ToBingXInterval(MarketType == MarketType.Spot)}"] = key;
        }

        lock (_sync)
        {
            _logger.LogInformation("[Service] [Screener] [BingX] [{Market}] [Kline] ApplySubscriptions: было={Old}, стало={New}",
                MarketType, _streamToKey.Count, mapping.Count);
            // Swapped whole, so OnMessage, which reads it without the lock, sees a complete map.
            _streamToKey = mapping.ToImmutable();

            if (_streamToKey.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
                return;
            }

            var batch = new Dictionary<string, Action<string>>(_streamToKey.Count);
            foreach (var stream in _streamToKey.Keys)
                batch[stream] = _onMessageDelegate;

            if (_bulkSubscription is null)
                _bulkSubscription = _coordinator.SubscribeMany(batch);
            else
                _bulkSubscription.Update(batch);
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var dataType = BingXRestParse.ReadString(root, "dataType");
            if (dataType is null || !_streamToKey.TryGetValue(dataType, out var key) || !root.TryGetProperty("data", out var data))
                return;

            // Spot nests the candle under "K"; futures send an array whose first element is the current candle.
            JsonElement candle;
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("K", out var k)) candle = k;
            else if (data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0) candle = data[0];
            else return;

            if (!TryRead(candle, "o", out var open) || !TryRead(candle, "c", out var close) ||
                !TryRead(candle, "h", out var high) || !TryRead(candle, "l", out var low))
                return;
            TryRead(candle, "v", out var volume);
            // Futures frames carry no quote volume, so it is estimated as base volume times close.
            var quoteVolume = TryRead(candle, "q", out var q) ? q : volume * close;
            long? tradeCount = BingXRestParse.ReadInt64(candle, "n", out var n) ? n : null;

            _subject.OnNext(new KlineUpdate(ExchangeId, MarketType, key.Symbol, key.TimeFrame,
                open, close, high, low, quoteVolume, tradeCount));
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[Service] [Screener] [BingX] [{Market}] [Kline] Ошибка десериализации kline", MarketType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [BingX] [{Market}] [Kline] Ошибка обработки kline", MarketType);
        }
    }

    private static bool TryRead(JsonElement item, string name, out decimal value)
    {
        value = 0;
        return item.TryGetProperty(name, out var el) && BingXWsCodec.TryReadDecimal(el, out value);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
        }
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
