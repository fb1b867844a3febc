/*
 * Loads historical candles and recent trades for one Aster market over REST, building query URLs
 * from the market's path prefix. Mapping of single JSON elements is left to AsterKlineMapper and
 * AsterTradeMapper. The two methods differ in how they fail: GetKlines returns an empty array on a
 * non-success status or a non-array body and rethrows exceptions after logging them.
 * GetRecentTrades rethrows only cancellation and turns every other exception into an empty list.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Chart;
using TradeSystem.Services.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Services.Aster.Common.Mapping;

namespace TradeSystem.Services.Aster.Common.MarketData;

public sealed class AsterKlineRestService : IKlineRestService, IRecentTradesRestService
{
    /// <summary>
    /// Upper bound applied to the requested kline count before it goes into the URL.
    /// </summary>
    private const int MaxKlineLimit = 1500;
    private const int MaxTradesLimit = 1000;

    private readonly HttpClient _httpClient;
    private readonly string _prefix;
    private readonly string _marketLabel;
    private readonly ILogger _logger;

    public AsterKlineRestService(HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        MarketType = marketType;
        _prefix = AsterPaths.Prefix(marketType);
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
    }

    public string ExchangeId => "Aster";

    public MarketType MarketType { get; }

    /// <summary>
    /// Загружает исторические свечи через Aster REST API.
    /// </summary>
    public async Task<Candle[]> GetKlines(
        Symbol symbol,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        // Example: limit 0 becomes 1, 5000 becomes 1500, and the default 500 is sent unchanged.
        var effectiveLimit = Math.Clamp(limit, 1, MaxKlineLimit);
        // The timeframe is converted with the same interval strings used by the Binance API.
        var interval = timeFrame.ToBinanceInterval();
        var url = $"{_prefix}/klines?symbol={symbol.Value}&interval={interval}&limit={effectiveLimit}";
        // The start and end bounds are added only when given and are sent exactly as passed in.
        if (startTime.HasValue) url += $"&startTime={startTime.Value}";
        if (endTime.HasValue) url += $"&endTime={endTime.Value}";

        _logger.LogInformation(
            "[Service] [Aster] [{MarketType}] [{Symbol}] Загрузка klines: interval={Interval}, limit={Limit}",
            _marketLabel, symbol.Value, interval, effectiveLimit);
        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            // The body is read before the status check so that an error response can be logged.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // The body is cut to its first 200 characters to keep the log entry short; the
                // status code is logged as a number.
                _logger.LogWarning("[Service] [Aster] [{MarketType}] [{Symbol}] Kline API error {Status}: {Body}",
                    _marketLabel, symbol.Value, (int)response.StatusCode,
                    body.Length > 200 ? body.Substring(0, 200) : body);
                return Array.Empty<Candle>();
            }

            using var doc = JsonDocument.Parse(body);
            // A body that parses but is not an array, such as a JSON object, gives an empty result
            // without a warning.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Array.Empty<Candle>();

            // One receive timestamp is taken for the whole response and shared by every candle in
            // it.
            var receivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var candles = new List<Candle>(doc.RootElement.GetArrayLength());
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                // The mapper may return null for an element; such elements are dropped, so the
                // result can be shorter than the JSON array.
                var candle = AsterKlineMapper.MapFromRest(element, receivedAt);
                if (candle != null) candles.Add(candle);
            }

            _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] Получено {Count} klines",
                _marketLabel, symbol.Value, candles.Count);
            return candles.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Aster] [{MarketType}] [{Symbol}] Ошибка загрузки klines",
                _marketLabel, symbol.Value);
            // Unlike an HTTP error status, parse and network exceptions reach the caller.
            throw;
        }
    }

    public async Task<IReadOnlyList<Trade>> GetRecentTrades(
        Symbol symbol, int limit, CancellationToken cancellationToken = default)
    {
        // Example: a limit of 5000 is sent as 1000, and 0 is sent as 1.
        var url = $"{_prefix}/trades?symbol={symbol.Value}&limit={Math.Clamp(limit, 1, MaxTradesLimit)}";
        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return AsterTradeMapper.MapRest(doc.RootElement, symbol);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on so that a cancelled call is not mistaken for an empty
            // trade list.
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure, including a non-success status thrown by
            // EnsureSuccessStatusCode, is logged as a warning and reported as no trades.
            _logger.LogWarning(ex, "[Service] [Aster] [{MarketType}] [{Symbol}] Failed to load recent trades: {Error}",
                _marketLabel, symbol.Value, ex.Message);
            return Array.Empty<Trade>();
        }
    }
}
