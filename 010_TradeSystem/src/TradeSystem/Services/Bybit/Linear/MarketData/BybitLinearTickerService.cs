/*
 * Fetches a one-shot list of all linear futures tickers over HTTP. GetTickers sends a GET to the
 * all-tickers endpoint and throws on a non-success status. It then deserializes the body into the
 * private envelope, result and item classes and maps each item through ConvertToTicker into
 * TickerData. Items without a symbol are counted as skipped. Numeric fields arrive as strings and
 * are parsed with invariant culture, falling back to zero when parsing fails. Every failure is
 * logged with the elapsed time and rethrown unchanged, so callers still see the original
 * exception.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Bybit.Linear.MarketData;

public sealed class BybitLinearTickerService : ITickerService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<BybitLinearTickerService> _logger;

    /// <summary>
    /// Both identity values are fixed, so this service always reports itself as the futures source
    /// for the exchange id held in BybitConstants.
    /// </summary>
    public string ExchangeId => BybitConstants.ExchangeId;
    public MarketType MarketType => MarketType.Futures;

    /// <summary>
    /// The HttpClient is reused for every GetTickers call, and this class never disposes it, so its
    /// lifetime belongs to whoever supplied it.
    /// </summary>
    public BybitLinearTickerService(HttpClient httpClient, ILogger<BybitLinearTickerService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting ticker request to Bybit linear API");
        // Started before the request, so every later timing includes connection setup and the
        // response download.
        Stopwatch sw = Stopwatch.StartNew();

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(BybitConstants.AllTickersEndpoint, cancellationToken);

            // GetAsync with the default completion option returns only after the body is buffered,
            // so this figure already covers the download and not just the headers.
            long httpRequestTime = sw.ElapsedMilliseconds;
            _logger.LogInformation("HTTP request status: {StatusCode}, completed in {RequestTime}ms",
                (int)response.StatusCode,
                httpRequestTime);

            // Checked after the status is logged, so a failed call still leaves a status line; a
            // non-2xx code throws HttpRequestException, which the first catch logs and rethrows.
            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync(cancellationToken);
            // The logged size is the string's UTF-16 character count.
            _logger.LogDebug("Response size: {Size} bytes", json.Length);

            // Malformed JSON throws JsonException, which the second catch handles; a literal JSON
            // null yields a null envelope instead, which the check below treats as an empty
            // result.
            TickerResponseEnvelope? apiResponse = JsonSerializer.Deserialize<TickerResponseEnvelope>(json);

            // A null envelope, a null result, a null list or an empty list all return an empty
            // collection rather than throwing; retCode is read only for this warning.
            if (apiResponse?.Result?.List == null || apiResponse.Result.List.Count == 0)
            {
                _logger.LogWarning("API returned empty result. RetCode: {RetCode}", apiResponse?.RetCode);
                return [];
            }

            // Преобразуем в наш формат
            List<TickerData> tickers = new(apiResponse.Result.List.Count);
            int skipped = 0;

            foreach (TickerItem item in apiResponse.Result.List)
            {
                TickerData? ticker = ConvertToTicker(item);
                if (ticker != null)
                {
                    tickers.Add(ticker);
                }
                else
                {
                    // The only way ConvertToTicker returns null is a null or empty symbol, so this
                    // counts symbol-less items.
                    skipped++;
                }
            }

            sw.Stop();
            _logger.LogInformation("Retrieved {Count} tickers from Bybit linear API (skipped {Skipped}) in {Time}ms",
                tickers.Count, skipped, sw.ElapsedMilliseconds);

            return tickers;
        }
        catch (HttpRequestException ex)
        {
            sw.Stop();
            _logger.LogError(ex, "HTTP error getting tickers from Bybit after {Time}ms: {Message}",
                sw.ElapsedMilliseconds, ex.Message);
            throw;
        }
        catch (JsonException ex)
        {
            sw.Stop();
            _logger.LogError(ex, "JSON parsing error in Bybit tickers response after {Time}ms: {Message}",
                sw.ElapsedMilliseconds, ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "Unexpected error getting tickers from Bybit after {Time}ms",
                sw.ElapsedMilliseconds);
            throw;
        }
    }

    /// <summary>
    /// Returns null only for a missing symbol; every numeric field that is absent, null or
    /// unparsable becomes 0, so a zero price cannot be told apart from a missing one.
    /// NumberStyles.Any with invariant culture also accepts forms such as "1e-5" or "1,234.5".
    /// </summary>
    private static TickerData? ConvertToTicker(TickerItem item)
    {
        if (string.IsNullOrEmpty(item.Symbol))
        {
            return null;
        }

        decimal lastPrice = decimal.TryParse(item.LastPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal lp) ? lp : 0m;
        decimal priceChangePercent24h = decimal.TryParse(item.Price24hPcnt, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pcp) ? pcp : 0m;
        decimal turnover24h = decimal.TryParse(item.Turnover24h, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal to) ? to : 0m;
        decimal high24h = decimal.TryParse(item.HighPrice24h, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal h) ? h : 0m;
        decimal low24h = decimal.TryParse(item.LowPrice24h, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal l) ? l : 0m;
        decimal bid1Price = decimal.TryParse(item.Bid1Price, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal b) ? b : 0m;
        decimal ask1Price = decimal.TryParse(item.Ask1Price, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal a) ? a : 0m;
        // The API value is a fraction, so "0.0523" becomes 5.23 and "-0.012" becomes -1.2.
        decimal priceChange24h = priceChangePercent24h * 100; // Конвертируем в проценты
        // A count that fails to parse or does not fit a long becomes 0.
        long tradeCount = long.TryParse(item.Count24h, NumberStyles.Any, CultureInfo.InvariantCulture, out long count) ? count : 0L;

        // The arguments are positional, so reordering them silently moves values into the wrong
        // TickerData slots.
        return new TickerData(
            item.Symbol,
            lastPrice,
            priceChange24h,
            tradeCount,  // Количество сделок за 24ч
            turnover24h,
            high24h,
            low24h,
            bid1Price,
            ask1Price,
            BybitConstants.ExchangeId);
    }

    /// <summary>
    /// Private shapes used only by this deserializer; JsonPropertyName supplies the camelCase wire
    /// names, and unknown JSON properties are ignored by default.
    /// </summary>
    private sealed class TickerResponseEnvelope
    {
        [System.Text.Json.Serialization.JsonPropertyName("retCode")]
        public int RetCode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("result")]
        public TickerListResult? Result { get; set; }
    }

    private sealed class TickerListResult
    {
        [System.Text.Json.Serialization.JsonPropertyName("list")]
        public List<TickerItem>? List { get; set; }
    }

    /// <summary>
    /// Every field is a string because values are parsed afterwards; a field sent as a JSON number
    /// instead would make Deserialize throw JsonException.
    /// </summary>
    private sealed class TickerItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("symbol")]
        public string? Symbol { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("lastPrice")]
        public string? LastPrice { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("price24hPcnt")]
        public string? Price24hPcnt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("turnover24h")]
        public string? Turnover24h { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("highPrice24h")]
        public string? HighPrice24h { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("lowPrice24h")]
        public string? LowPrice24h { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("bid1Price")]
        public string? Bid1Price { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ask1Price")]
        public string? Ask1Price { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("count24h")]
        public string? Count24h { get; set; }
    }
}
