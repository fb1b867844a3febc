/*
 * Fetches one page of historical OKX candles over REST and turns them into Candle arrays, oldest
 * first, with timestamps in seconds. Subclasses supply the exchange id, market type and the label
 * used in log messages. GetKlines builds a relative query, reads the JSON body into a private DTO,
 * drops any row it cannot parse, and reverses the remaining rows. TryParseDecimal reads each price
 * and volume field with invariant-culture rules.
 */
using TradeSystem.Services.Chart;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Services.Okx.Streams;

namespace TradeSystem.Services.Okx.Common.MarketData;

public abstract class OkxKlineRestServiceBase : IKlineRestService
{
    /// <summary>
    /// Upper bound on candles per call: a caller asking for the default 500 gets at most 300.
    /// </summary>
    private const int MaxLimitPerRequest = 300;

    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;

    public abstract string ExchangeId { get; }
    public abstract MarketType MarketType { get; }
    protected abstract string MarketTypeLabel { get; }

    protected OkxKlineRestServiceBase(HttpClient httpClient, ILogger logger)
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
        // A limit of 0 or a negative limit is passed through unchanged, because only the upper
        // bound is clamped.
        var effectiveLimit = Math.Min(limit, MaxLimitPerRequest);
        var bar = timeFrame.ToOkxBar();
        // The path is relative: the host is the HttpClient's BaseAddress.
        var url = OkxExchangeProtocol.GetHistoryCandlesPath(symbol.Value, bar, effectiveLimit);

        // endTime is sent as the `after` parameter and startTime as `before`, and each is added
        // only when it has a value.
        if (endTime.HasValue)
            url += $"&after={endTime.Value}";
        if (startTime.HasValue)
            url += $"&before={startTime.Value}";

        _logger.LogInformation(
            "Fetching {MarketType} klines for {Symbol} ({Bar}, limit={Limit})", MarketTypeLabel, symbol.Value, bar, effectiveLimit);

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // A JSON body of "null" gives a null result, which the next check treats the same as
            // an empty data list.
            var result = JsonSerializer.Deserialize<KlineResponse>(content);

            // An empty page is a normal result and not an error: the caller gets an empty array,
            // and the response code is logged as "null" when there was no body to read it from.
            if (result?.Data == null || result.Data.Count == 0)
            {
                _logger.LogWarning(
                    "No {MarketType} kline data returned for {Symbol} from OKX. Response code: {Code}", MarketTypeLabel, symbol.Value, result?.Code ?? "null");
                return [];
            }

            // Preallocated for the best case, in which every row parses.
            var candles = new List<Candle>(result.Data.Count);

            foreach (var item in result.Data)
            {
                // item: [timestamp_ms, open, high, low, close, volume, ...]
                if (item.Length < 6) continue;

                // Each of the six fields must parse; if any one fails, the whole row is dropped
                // with no log entry, so the result can hold fewer candles than the response
                // returned.
                if (!long.TryParse(item[0], out var tsMs)) continue;
                if (!TryParseDecimal(item[1], out var open)) continue;
                if (!TryParseDecimal(item[2], out var high)) continue;
                if (!TryParseDecimal(item[3], out var low)) continue;
                if (!TryParseDecimal(item[4], out var close)) continue;
                if (!TryParseDecimal(item[5], out var volume)) continue;

                // Integer division truncates: 1700000000999 ms becomes 1700000000 s.
                var tsSec = tsMs / 1000L; // unified seconds for downstream services

                candles.Add(new Candle(tsSec, open, high, low, close, volume, true));
            }

            // OKX returns newest→oldest; chart needs oldest→newest
            candles.Reverse();

            _logger.LogInformation(
                "Fetched {MarketType} klines for {Symbol} from OKX: {Count} candles", MarketTypeLabel, symbol.Value, candles.Count);

            // Any rows that were skipped simply leave gaps, because nothing is filled in for them.
            return candles.ToArray();
        }
        catch (Exception ex)
        {
            // Network, HTTP status, JSON and cancellation failures are all logged with the market
            // label and then rethrown unchanged.
            _logger.LogError(ex,
                "Failed to fetch {MarketType} klines for {Symbol} from OKX", MarketTypeLabel, symbol.Value);
            throw;
        }
    }

    /// <summary>
    /// Returns false for null, empty or whitespace input. Otherwise it accepts a sign, a decimal
    /// point, thousands separators and an exponent under invariant culture, so "1,234.5" gives
    /// 1234.5 and "1.5E-3" gives 0.0015.
    /// </summary>
    private static bool TryParseDecimal(string? s, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(s)) { value = 0; return false; }
        return decimal.TryParse(s,
            System.Globalization.NumberStyles.AllowLeadingWhite
            | System.Globalization.NumberStyles.AllowTrailingWhite
            | System.Globalization.NumberStyles.AllowLeadingSign
            | System.Globalization.NumberStyles.AllowDecimalPoint
            | System.Globalization.NumberStyles.AllowThousands
            | System.Globalization.NumberStyles.AllowExponent,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// OKX REST 响应 DTO，data 为二维数组：[[ts, o, h, l, c, vol, ...], ...]
    /// </summary>
    private sealed class KlineResponse
    {
        /// <summary>
        /// Kept as a string because the value is only echoed into the warning log.
        /// </summary>
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("data")]
        public List<string[]>? Data { get; set; }
    }
}
