/*
 * Fetches candlestick history from Bybit's v5 REST kline endpoint and maps each returned row into
 * a Candle. Subclasses supply the category, exchange id and market type. GetKlines builds a
 * relative query from these plus the symbol and timeframe, so the injected HttpClient must already
 * carry the API base address. The body is deserialized into the private response models, and rows
 * are parsed by position. The candles are then converted to second timestamps, reordered oldest
 * first and returned as an array, while failures are logged and rethrown.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Services.Chart;

namespace TradeSystem.Services.Bybit.Common.MarketData;

/// <summary>
/// Base class for Bybit REST kline services. Fetches OHLC candlestick data for charting.
/// </summary>
public abstract class BybitKlineRestServiceBase : IKlineRestService
{
    /// <summary>
    /// Upper bound on rows per request; any larger requested limit is cut down to it.
    /// </summary>
    private const int MaxKlineLimit = 200;

    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;

    protected BybitKlineRestServiceBase(HttpClient httpClient, ILogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>Category name for API calls.</summary>
    protected abstract string Category { get; }

    /// <summary>Exchange identifier.</summary>
    public abstract string ExchangeId { get; }

    /// <summary>Market type (Spot or Futures).</summary>
    public abstract MarketType MarketType { get; }

    /// <inheritdoc />
    public async Task<Candle[]> GetKlines(
        Symbol symbol,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        // The default limit of 500 becomes 200 here, so a longer window needs several calls that
        // move startTime or endTime.
        var actualLimit = Math.Min(limit, MaxKlineLimit);
        var interval = timeFrame.ToBybitInterval();

        var url = $"/v5/market/kline?category={Category}&symbol={symbol.Value}&interval={interval}&limit={actualLimit}";

        // Start and end are appended only when supplied, and their values pass through unchanged,
        // so they must already be in the unit the endpoint expects.
        if (startTime.HasValue)
            url += $"&start={startTime.Value}";

        if (endTime.HasValue)
            url += $"&end={endTime.Value}";

        _logger.LogInformation(
            "GetKlines: {Category} {Symbol} interval={Interval} limit={Limit}",
            Category, symbol.Value, interval, actualLimit);

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            // A non-success status throws HttpRequestException, which the catch below logs and
            // rethrows.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<KlineResponse>(json);

            // A null body, a missing result or an empty list all return an empty array rather than
            // throwing; RetCode is logged as -1 when the whole body deserialized to null.
            if (result?.Result?.List == null || result.Result.List.Count == 0)
            {
                _logger.LogWarning(
                    "GetKlines: No data returned for {Category} {Symbol}, RetCode={RetCode}",
                    Category, symbol.Value, result?.RetCode ?? -1);
                return [];
            }

            var candles = new List<Candle>(result.Result.List.Count);
            foreach (var kline in result.Result.List)
            {
                // Rows with fewer than six fields, or with any field that fails to parse, are
                // skipped silently, so the array can hold fewer candles than the response had
                // rows.
                if (kline.Length < 6)
                    continue;

                if (long.TryParse(kline[0], out var startMs) &&
                    TryParseDecimal(kline[1], out var open) &&
                    TryParseDecimal(kline[2], out var high) &&
                    TryParseDecimal(kline[3], out var low) &&
                    TryParseDecimal(kline[4], out var close) &&
                    TryParseDecimal(kline[5], out var volume))
                {
                    var timestamp = startMs / 1000; // Convert ms to seconds
                    // REST history is always marked confirmed, whereas CandleMapper carries the
                    // payload's own flag.
                    candles.Add(new Candle(timestamp, open, high, low, close, volume, true));
                }
            }

            // Reverse to get ascending order (oldest first)
            candles.Reverse();

            _logger.LogInformation(
                "GetKlines: {Category} {Symbol} fetched {Count} candles",
                Category, symbol.Value, candles.Count);

            return candles.ToArray();
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, is logged and then rethrown, so callers still
            // see the original exception.
            _logger.LogError(ex, "GetKlines: {Category} {Symbol} failed", Category, symbol.Value);
            throw;
        }
    }

    /// <summary>
    /// Blank input fails before parsing; otherwise this is the same invariant-culture parse as the
    /// payload mappers, reading "1,234.5" as 1234.5.
    /// </summary>
    private static bool TryParseDecimal(string? value, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        return decimal.TryParse(
            value,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out result);
    }

    // === Bybit API Response Models ===

    /// <summary>
    /// Bybit kline API response schema.
    /// GET /v5/market/kline?category={category}&symbol={symbol}&interval={interval}
    /// </summary>
    private sealed class KlineResponse
    {
        /// <summary>
        /// Deserialize is called without options, so these names must match the JSON keys' casing
        /// exactly.
        /// </summary>
        [JsonPropertyName("retCode")]
        public int RetCode { get; set; }

        [JsonPropertyName("result")]
        public KlineResultBody? Result { get; set; }
    }

    private sealed class KlineResultBody
    {
        /// <summary>
        /// Array of kline arrays. Each inner array starts with: [startTime, open, high, low, close, volume].
        /// startTime is Unix timestamp in milliseconds. Prices and volume are decimal strings.
        /// Returned in descending order (newest first).
        /// </summary>
        [JsonPropertyName("list")]
        public List<string[]>? List { get; set; }
    }
}
