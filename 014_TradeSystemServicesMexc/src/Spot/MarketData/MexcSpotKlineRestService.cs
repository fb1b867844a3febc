/*
 * Requests historical candles from the MEXC spot klines REST endpoint and converts them into
 * Candle objects. The query is built from the symbol, the interval string for the time frame and
 * the limit, with optional start and end times. The reply is an array of arrays, and each row is
 * read by index and handed to CandleFactory.FromStrings. Rows too short to read, and rows the
 * factory returns as null, are dropped. An empty or null reply gives an empty array, while HTTP
 * and parse failures are logged and rethrown.
 */
using System.Text.Json;
using App.Market.Models;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Services.Chart;

namespace TradeSystem.Services.Mexc.Spot.MarketData;

/// <summary>
/// REST-сервис для получения исторических свечей на MEXC Spot.
/// Документация: https://mexcdevelop.github.io/apidocs/spot_v3_en/#kline-candlestick-data
/// </summary>
public sealed class MexcSpotKlineRestService : IKlineRestService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MexcSpotKlineRestService> _logger;

    /// <summary>
    /// Fixed identifiers: this implementation serves only MEXC spot.
    /// </summary>
    public string ExchangeId => MexcSpotConstants.ExchangeId;
    public MarketType MarketType => MarketType.Spot;

    public MexcSpotKlineRestService(HttpClient httpClient, ILogger<MexcSpotKlineRestService> logger)
    {
        _httpClient = httpClient;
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
        // Converts the shared time frame into the interval text this endpoint takes.
        var interval = timeFrame.ToMexcSpotRestInterval();
        // The relative path needs the HttpClient's BaseAddress. Limit defaults to 500 and is sent
        // unchanged.
        var endpoint = $"/api/v3/klines?symbol={symbol.Value}&interval={interval}&limit={limit}";
        
        // Start and end are appended only when supplied, as raw numbers.
        if (startTime.HasValue)
            endpoint += $"&startTime={startTime.Value}";
        
        if (endTime.HasValue)
            endpoint += $"&endTime={endTime.Value}";

        _logger.LogInformation("Fetching klines from MEXC (symbol={Symbol}, timeFrame={TimeFrame}, limit={Limit})",
            symbol.Value, interval, limit);

        try
        {
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            
            // MEXC REST возвращает свечи в виде массива массивов
            // Каждая свеча: [openTime, open, high, low, close, vol, closeTime, amount]
            var candles = JsonSerializer.Deserialize<JsonElement[][]>(content);
            
            // Null arises when the body is the JSON literal null. An empty array means no candles
            // matched.
            if (candles == null || candles.Length == 0)
            {
                _logger.LogWarning("No klines returned from MEXC for {Symbol}", symbol.Value);
                return Array.Empty<Candle>();
            }

            var result = new List<Candle>(candles.Length);
            
            foreach (var kline in candles)
            {
                // Index 6 (closeTime) is the highest index read, so shorter rows are skipped. The
                // eighth amount element is never used.
                if (kline.Length < 7)
                    continue;

                // GetInt64 and GetString throw when an element has the wrong JSON kind. That
                // exception reaches the catch and fails the whole request, not just this row.
                var openTime = kline[0].GetInt64();
                // A JSON null price becomes an empty string before it reaches the factory.
                var openStr = kline[1].GetString() ?? string.Empty;
                var highStr = kline[2].GetString() ?? string.Empty;
                var lowStr = kline[3].GetString() ?? string.Empty;
                var closeStr = kline[4].GetString() ?? string.Empty;
                var volumeStr = kline[5].GetString() ?? string.Empty;
                var closeTime = kline[6].GetInt64();

                var candle = CandleFactory.FromStrings(
                    openTime,
                    openStr,
                    highStr,
                    lowStr,
                    closeStr,
                    volumeStr,
                    closeTime
                );
                
                // A null from the factory drops the row silently, so the result can be shorter
                // than the reply.
                if (candle != null)
                {
                    result.Add(candle);
                }
            }

            _logger.LogInformation("Fetched klines from MEXC for {Symbol}: {Count}", symbol.Value, result.Count);
            // Candles keep the order the server sent them in.
            return result.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch klines from MEXC for {Symbol}", symbol.Value);
            throw;
        }
    }
}
