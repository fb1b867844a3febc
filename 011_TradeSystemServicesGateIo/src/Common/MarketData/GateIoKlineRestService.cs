/*
 * Loads historical candles and recent trades from the Gate.io REST API. It picks spot or
 * USDT-futures endpoints from the market type given to the constructor. GetKlines caps the
 * requested count, has BuildKlineUrl choose between a plain limit query and a from/to window, and
 * issues a GET on the injected HttpClient. It then maps each array element through
 * GateIoKlineMapper and returns the candles sorted by open time. Both public methods log any
 * failure and return an empty result instead of throwing, so callers cannot tell an error from an
 * empty market.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Services.GateIo.Common.Mapping;

namespace TradeSystem.Services.GateIo.Common.MarketData;

/// <summary>
/// Загрузка исторических свечей (REST) и последних сделок для графика.
/// </summary>
public sealed class GateIoKlineRestService : IKlineRestService, IRecentTradesRestService
{
    private const int SpotMaxLimit = 1000;    // spot.candlesticks limit: макс 1000
    private const int FuturesMaxLimit = 2000; // futures.candlesticks limit: макс 2000
    private const int TradesMaxLimit = 1000;  // futures.trades/spot.trades limit: макс 1000

    private readonly HttpClient _httpClient;
    private readonly bool _isSpot;
    private readonly ILogger _logger;

    public string ExchangeId => "GateIo";
    public MarketType MarketType { get; }

    public GateIoKlineRestService(HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        MarketType = marketType;
        _isSpot = marketType == MarketType.Spot;
        _logger = logger;
    }

    public async Task<Candle[]> GetKlines(
        Symbol symbol,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        // The cap depends on the market. For example, a request for 5000 becomes 1000 on spot and
        // 2000 on futures, while smaller values pass through unchanged.
        var effLimit = Math.Min(limit, _isSpot ? SpotMaxLimit : FuturesMaxLimit);
        var interval = timeFrame.ToGateIoInterval();

        // Форматирование URL: limit без времени или from/to в секундах
        var url = BuildKlineUrl(symbol, interval, timeFrame, startTime, endTime, effLimit);
        _logger.LogInformation("[Service] [GateIo] [{MarketType}] Loading klines from {Url}", MarketType, url);

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // Only the first 200 characters of the error body are logged, to keep log lines
                // bounded.
                _logger.LogWarning("[Service] [GateIo] [{MarketType}] Kline API error {Status}: {Body}", MarketType, (int)response.StatusCode, json.Length > 200 ? json[..200] : json);
                return [];
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A successful status with a non-array body, such as a JSON object, is treated like an
            // API error and yields an empty result.
            if (root.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [GateIo] [{MarketType}] Kline API unexpected response: {Body}", MarketType, json.Length > 200 ? json[..200] : json);
                return [];
            }

            var candles = new List<Candle>(root.GetArrayLength());
            foreach (var element in root.EnumerateArray())
            {
                // The spot and futures mappers read different row layouts, and a null return drops
                // that row instead of failing the whole load.
                var candle = _isSpot
                    ? GateIoKlineMapper.MapSpotRest(element)
                    : GateIoKlineMapper.MapFuturesRest(element);
                if (candle is not null)
                    candles.Add(candle);
            }

            // Candles are sorted here, so callers get ascending open times whatever order the
            // response used.
            candles.Sort((a, b) => a.OpenTime.CompareTo(b.OpenTime));
            _logger.LogInformation("[Service] [GateIo] [{MarketType}] Loaded {Count} klines", MarketType, candles.Count);
            return candles.ToArray();
        }
        catch (Exception ex)
        {
            // This also catches cancellation and JSON parse errors, so a cancelled request returns
            // an empty array rather than throwing.
            _logger.LogError(ex, "[Service] [GateIo] [{MarketType}] Failed to load klines", MarketType);
            return [];
        }
    }

    /// <summary>
    /// Формирует URL. Если startTime и endTime не заданы — только с <c>limit</c>.
    /// Иначе — с <c>from</c>/<c>to</c> в секундах: to = endTime или min(now, from + interval*limit),
    /// from = startTime или (to - interval*limit); диапазон не превышает interval*limit.
    /// </summary>
    private string BuildKlineUrl(Symbol symbol, string interval, ChartTimeFrame timeFrame,
        long? startTimeMs, long? endTimeMs, int limit)
    {
        var basePath = _isSpot
            ? $"/api/v4/spot/candlesticks?currency_pair={symbol.Value}&interval={interval}"
            : $"/api/v4/futures/usdt/candlesticks?contract={symbol.Value}&interval={interval}";

        // With neither bound given, the server picks the latest candles and only the count is
        // sent.
        if (startTimeMs == null && endTimeMs == null)
            return basePath + $"&limit={limit}";

        // Для обоих рынков при заданном времени используем from/to
        var durationSec = (long)timeFrame.ToSeconds() * limit;
        var nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Milliseconds are converted to seconds by integer division, so sub-second parts are
        // dropped.
        var toSec = endTimeMs.HasValue
            ? endTimeMs.Value / 1000
            : nowSec;  // по умолчанию "сейчас"

        // With only an end given, the window reaches back one full duration from that end.
        var fromSec = startTimeMs.HasValue
            ? startTimeMs.Value / 1000
            : toSec - durationSec;

        // Если endTime не задан, то to = min(now, from + диапазон)
        if (!endTimeMs.HasValue)
            toSec = Math.Min(nowSec, fromSec + durationSec);

        // Сдвигаем from так, чтобы диапазон не превышал limit * interval
        if (toSec - fromSec > durationSec)
            fromSec = toSec - durationSec;

        // With both bounds given and a span of 100000 s over a 60000 s duration, from is moved to
        // to − 60000, which keeps the most recent part of the range.
        return $"{basePath}&from={fromSec}&to={toSec}";
    }

    // ========================================
    // IRecentTradesRestService — последние сделки для графика
    // ========================================

    public async Task<IReadOnlyList<Trade>> GetRecentTrades(
        Symbol symbol, int limit,
        CancellationToken cancellationToken = default)
    {
        // Trades share one cap of 1000 on both markets.
        var effLimit = Math.Min(limit, TradesMaxLimit);
        var url = _isSpot
            ? $"/api/v4/spot/trades?currency_pair={symbol.Value}&limit={effLimit}"
            : $"/api/v4/futures/usdt/trades?contract={symbol.Value}&limit={effLimit}";

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            // A non-success status throws here and goes down the same catch path as network
            // errors, ending in an empty list.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);
            return GateIoTradeMapper.MapRest(doc.RootElement);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [GateIo] [{MarketType}] Failed to load recent trades: {Error}",
                MarketType, ex.Message);
            return [];
        }
    }
}
