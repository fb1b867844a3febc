/*
 * Fetches every Bitget ticker from one REST endpoint and maps the rows to TickerData for the
 * market type it was built with. GetTickers sends a single GET, logs status and timing,
 * deserializes the code/data wrapper and converts each row through ToTickerData, which parses the
 * string numbers with ParseDecimal. HTTP and deserialization failures are logged and rethrown. A
 * non-OK code or an empty data list returns an empty list instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Bitget.Common.MarketData;

/// <summary>
/// Service for polling Bitget ticker data via REST API. The endpoint URL, log label and
/// MarketType are constructor parameters.
/// </summary>
public sealed class BitgetTickerService : ITickerService
{
    private readonly HttpClient _httpClient;
    private readonly string _url;
    private readonly string _label;
    private readonly ILogger _logger;
    private readonly MarketType _marketType;

    public string ExchangeId => BitgetConstants.Exchange.ExchangeId;
    public MarketType MarketType => _marketType;

    public BitgetTickerService(HttpClient httpClient, MarketType marketType, string url, string label, ILogger logger)
    {
        _httpClient = httpClient;
        _marketType = marketType;
        _url = url;
        _label = label;
        _logger = logger;
    }

    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[{Category}TickerService] Sending HTTP request to {Url}", _label, _url);
        var sw = Stopwatch.StartNew();

        try
        {
            using var response = await _httpClient.GetAsync(_url, cancellationToken);
            // Taken after GetAsync returns, which with the default completion option already
            // includes buffering the response body.
            var elapsedMs = sw.ElapsedMilliseconds;
            _logger.LogInformation("[{Category}TickerService] HTTP response: {StatusCode} in {ElapsedMs}ms",
                _label, (int)response.StatusCode, elapsedMs);

            // A non-success status throws HttpRequestException here, which the catch below logs
            // with the elapsed time and rethrows.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // A literal null body deserializes to null and falls into the check below; invalid
            // JSON throws JsonException, which is logged and rethrown.
            var wrap = JsonSerializer.Deserialize<TickerResponse>(json);

            // The same warning covers a null wrapper, a code other than OK, and an OK code with
            // missing or empty data; all of these return an empty array rather than throwing.
            if (wrap?.Code != BitgetConstants.ErrorCodes.OK || wrap.Data == null || wrap.Data.Count == 0)
            {
                _logger.LogWarning("[{Category}TickerService] Bitget ticker returned non-OK code: {Code}", _label, wrap?.Code);
                return Array.Empty<TickerData>();
            }

            var tickers = new List<TickerData>(wrap.Data.Count);
            var skipped = 0;
            foreach (var d in wrap.Data)
            {
                // Rows without a symbol map to null and only add to the skipped count in the log.
                var td = ToTickerData(d);
                if (td != null)
                    tickers.Add(td);
                else
                    skipped++;
            }

            sw.Stop();
            _logger.LogInformation("[{Category}TickerService] Received {Count} tickers (skipped {Skipped}) in {TotalMs}ms",
                _label, tickers.Count, skipped, sw.ElapsedMilliseconds);

            return tickers;
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "[{Category}TickerService] Error after {ElapsedMs}ms", _label, sw.ElapsedMilliseconds);
            throw;
        }
    }

    /// <summary>
    /// Maps Bitget ticker rows to the cross-exchange TickerData record.
    /// All numeric fields come back as decimal-formatted strings — we parse defensively.
    /// </summary>
    private static TickerData? ToTickerData(TickerItem d)
    {
        if (string.IsNullOrEmpty(d.Symbol))
            return null;

        // Missing or unparsable fields become 0 rather than dropping the row, so a ticker can
        // carry a zero price, bid, ask or volume.
        ParseDecimal(d.LastPr, out var lastPrice);
        ParseDecimal(d.Change24h, out var changeFraction);
        ParseDecimal(d.QuoteVolume, out var quoteVolume);
        ParseDecimal(d.High24h, out var high24h);
        ParseDecimal(d.Low24h, out var low24h);
        ParseDecimal(d.BidPr, out var bidPrice);
        ParseDecimal(d.AskPr, out var askPrice);

        // change24h is treated as a fraction, so "0.0125" becomes 1.25 percent.
        var priceChangePercent = changeFraction * 100m;

        // The fourth argument is always 0, and the last one is the literal "Bitget".
        return new TickerData(
            d.Symbol,
            lastPrice,
            priceChangePercent,
            0L,
            quoteVolume,
            high24h,
            low24h,
            bidPrice,
            askPrice,
            "Bitget");
    }

    private static void ParseDecimal(string? s, out decimal result)
    {
        // The result starts at 0, and TryParse also leaves 0 on failure; Float plus AllowThousands
        // under the invariant culture accepts input such as "1,234.5" or "1e-5".
        result = 0m;
        if (!string.IsNullOrEmpty(s))
            decimal.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Wrapper for the response body; each property binds to its exact JSON name given by
    /// JsonPropertyName.
    /// </summary>
    private sealed class TickerResponse
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("data")]
        public List<TickerItem>? Data { get; set; }
    }

    /// <summary>
    /// Subset of Bitget ticker fields used for cross-exchange screener data.
    /// Bitget returns numbers as strings; we parse them as decimal at the consumer level.
    /// </summary>
    private sealed class TickerItem
    {
        [JsonPropertyName("symbol")]
        public string? Symbol { get; set; }

        [JsonPropertyName("lastPr")]
        public string? LastPr { get; set; }

        [JsonPropertyName("change24h")]
        public string? Change24h { get; set; }

        [JsonPropertyName("quoteVolume")]
        public string? QuoteVolume { get; set; }

        [JsonPropertyName("high24h")]
        public string? High24h { get; set; }

        [JsonPropertyName("low24h")]
        public string? Low24h { get; set; }

        [JsonPropertyName("bidPr")]
        public string? BidPr { get; set; }

        [JsonPropertyName("askPr")]
        public string? AskPr { get; set; }
    }
}
