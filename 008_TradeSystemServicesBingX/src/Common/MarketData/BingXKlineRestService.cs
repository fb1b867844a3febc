using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX.Common.MarketData;

/// <summary>
/// История свечей BingX по REST: спот — <c>/openApi/spot/v2/market/kline</c> (строки-массивы
/// <c>[time, open, high, low, close, volume, …]</c>), фьючерсы — <c>/openApi/swap/v3/quote/klines</c>
/// (объекты <c>{open, close, high, low, volume, time}</c>). Свечи отдаются по возрастанию времени, время — в секундах.
/// </summary>
public sealed class BingXKlineRestService : IKlineRestService
{
    private const int MaxKlineLimit = 1000;

    private readonly HttpClient _httpClient;
    private readonly string _path;
    private readonly string _label;
    private readonly ILogger _logger;

    public BingXKlineRestService(HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        MarketType = marketType;
        _path = marketType == MarketType.Spot ? "/openApi/spot/v2/market/kline" : "/openApi/swap/v3/quote/klines";
        _label = marketType == MarketType.Spot ? "Spot" : "USDT-Futures";
        _logger = logger;
    }

    public string ExchangeId => BingXExchange.Id;

    public MarketType MarketType { get; }

    public async Task<Candle[]> GetKlines(
        Symbol symbol,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        // REST takes the short interval form on both markets ("1m", "1h", "1d").
        var interval = timeFrame.ToBingXInterval(isSpot: false);
        var url = $"{_path}?symbol={symbol.Value}&interval={interval}&limit={Math.Clamp(limit, 1, MaxKlineLimit)}";
        if (startTime.HasValue) url += $"&startTime={startTime.Value}";
        if (endTime.HasValue) url += $"&endTime={endTime.Value}";

        _logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] Загрузка klines: interval={Interval}",
            _label, symbol.Value, interval);
        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = doc.RootElement;
            if (BingXRestParse.ReadInt(root, "code", -1) != 0 ||
                !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [BingX] [{MarketType}] [{Symbol}] Unexpected kline response. Code={Code}, Msg={Msg}",
                    _label, symbol.Value, BingXRestParse.ReadInt(root, "code", -1), BingXRestParse.ReadString(root, "msg"));
                return Array.Empty<Candle>();
            }

            var candles = new List<Candle>(data.GetArrayLength());
            foreach (var item in data.EnumerateArray())
            {
                var candle = item.ValueKind == JsonValueKind.Array ? FromRow(item) : FromObject(item);
                if (candle != null) candles.Add(candle);
            }

            candles.Sort((a, b) => a.OpenTime.CompareTo(b.OpenTime));
            _logger.LogInformation("[Service] [BingX] [{MarketType}] [{Symbol}] Получено {Count} klines",
                _label, symbol.Value, candles.Count);
            return candles.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [{MarketType}] [{Symbol}] Ошибка загрузки klines", _label, symbol.Value);
            throw;
        }
    }

    private static Candle? FromRow(JsonElement row)
    {
        if (row.GetArrayLength() < 6 ||
            !BingXWsCodec.TryReadInt64(row[0], out var timeMs) ||
            !BingXWsCodec.TryReadDecimal(row[1], out var open) ||
            !BingXWsCodec.TryReadDecimal(row[2], out var high) ||
            !BingXWsCodec.TryReadDecimal(row[3], out var low) ||
            !BingXWsCodec.TryReadDecimal(row[4], out var close) ||
            !BingXWsCodec.TryReadDecimal(row[5], out var volume))
            return null;
        return new Candle(timeMs / 1000, open, high, low, close, volume, true);
    }

    private static Candle? FromObject(JsonElement item)
    {
        if (!BingXRestParse.ReadInt64(item, "time", out var timeMs) ||
            !TryRead(item, "open", out var open) ||
            !TryRead(item, "high", out var high) ||
            !TryRead(item, "low", out var low) ||
            !TryRead(item, "close", out var close) ||
            !TryRead(item, "volume", out var volume))
            return null;
        return new Candle(timeMs / 1000, open, high, low, close, volume, true);
    }

    private static bool TryRead(JsonElement item, string name, out decimal value)
    {
        value = 0;
        return item.TryGetProperty(name, out var el) && BingXWsCodec.TryReadDecimal(el, out value);
    }
}
