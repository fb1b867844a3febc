/*
 * Fetches historical futures candles over HTTP for one symbol and timeframe, and turns the
 * exchange's column-shaped reply into an array of Candle values. The request path is relative, so
 * the injected HttpClient must already have a base address. The reply holds parallel lists for
 * time, open, high, low, close and vol. These are zipped by index, and the time list decides how
 * many candles come out. An empty reply yields an empty array, while any failure is logged and
 * rethrown.
 */
using System.Text.Json;
using App.Market.Models;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Services.Chart;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

public sealed class MexcFuturesKlineRestService(
    HttpClient httpClient,
    ILogger<MexcFuturesKlineRestService> logger
) : IKlineRestService
{
    public string ExchangeId => MexcConfig.ExchangeId;
    public MarketType MarketType => MarketType.Futures;

    public async Task<Candle[]> GetKlines(
        Symbol symbol,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        var interval = timeFrame.ToMexcFuturesInterval();

        // limit is sent unchecked, and the symbol's Value goes into the path as it is.
        var url = $"/api/v1/contract/kline/{symbol.Value}?interval={interval}&limit={limit}";
        // startTime and endTime arrive in milliseconds and are sent in seconds by integer
        // division, e.g. 1700000000123 becomes 1700000000, so sub-second precision is dropped.
        if (startTime.HasValue)
            url += $"&start={startTime.Value / 1000}";
        if (endTime.HasValue)
            url += $"&end={endTime.Value / 1000}";

        logger.LogInformation("Fetching Futures klines for symbol: {Symbol}, interval: {Interval}",
            symbol.Value, interval);

        try
        {
            using var response = await httpClient.GetAsync(url, cancellationToken);
            // A non-success status throws HttpRequestException here, which the catch below logs
            // and rethrows.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<KlineResponse>(content);

            // A null body, missing data or an empty time list all return an empty array rather
            // than throwing.
            if (result?.Data?.Time == null || result.Data.Time.Count == 0)
            {
                logger.LogWarning("No Futures klines data returned for symbol: {Symbol}", symbol.Value);
                return [];
            }

            var data = result.Data;
            var count = data.Time.Count;
            var candles = new List<Candle>(count);

            for (var i = 0; i < count; i++)
            {
                // A price or volume list that is null or shorter than the time list gives 0 for
                // that slot, so a candle is still emitted for every timestamp.
                var open = data.Open is not null && i < data.Open.Count ? data.Open[i] : 0m;
                var high = data.High is not null && i < data.High.Count ? data.High[i] : 0m;
                var low = data.Low is not null && i < data.Low.Count ? data.Low[i] : 0m;
                var close = data.Close is not null && i < data.Close.Count ? data.Close[i] : 0m;
                var amount = data.Vol is not null && i < data.Vol.Count ? data.Vol[i] : 0m;

                // Vol becomes the candle's amount, and the last argument is true for every candle
                // built here, while DeserializeKline in the market-data service passes false.
                candles.Add(new Candle(data.Time[i], open, high, low, close, amount, true));
            }

            logger.LogInformation("Fetched Futures klines for symbol: {Symbol}, count: {Count}", symbol.Value, candles.Count);

            return candles.ToArray();
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged as an error and then rethrown
            // unchanged with its original stack trace.
            logger.LogError(ex, "Failed to fetch Futures klines for symbol: {Symbol}", symbol.Value);
            throw;
        }
    }
}
