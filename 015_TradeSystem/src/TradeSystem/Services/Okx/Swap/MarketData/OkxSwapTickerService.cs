/*
 * Pulls every OKX perpetual swap ticker in one REST call and maps each record to a TickerData for
 * the screener. GetTickers fetches and checks the response, then passes each record to
 * ParseTickerItem. ParseTickerItem uses ParseDecimal for the numeric fields and derives the
 * percent change and the volume. Records without an instrument id are dropped and counted, while
 * unparseable numbers become zero rather than failing the record. Every exception is logged with
 * the elapsed time and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using App.Strings;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Okx.Swap.MarketData;

/// <summary>
/// OKX 永续合约行情服务
/// 通过 REST API 获取永续合约列表和行情数据（用于行情筛选器）
/// </summary>
public sealed class OkxSwapTickerService : ITickerService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<OkxSwapTickerService> _logger;

    public string ExchangeId => OkxConstants.ExchangeId;

    public MarketType MarketType => MarketType.SWAP;
    
    public OkxSwapTickerService(
        HttpClient httpClient,
        ILogger<OkxSwapTickerService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }
    
    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(OkxConstants.LogMsgTickerStart);
        
        // The stopwatch spans the request, the parsing and the mapping, and each log line reads it
        // at that moment, so latency shows up in every outcome.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        try
        {
            // 发送 HTTP 请求
            using var response = await _httpClient.GetAsync(OkxConstants.SwapTickerUrl, cancellationToken);
            _logger.LogInformation(OkxConstants.LogMsgTickerHttpResponse, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
            // The status is logged before EnsureSuccessStatusCode, so a failing status is still
            // recorded with its latency before the HttpRequestException is raised.
            response.EnsureSuccessStatusCode();
            
            // 读取并解析响应
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug(OkxConstants.LogMsgTickerContentLength, content.Length);
            
            var tickerResponse = JsonSerializer.Deserialize<TickerResponse>(content);
            
            // An empty data list or a code other than the success constant returns an empty list
            // without throwing, whereas transport and JSON failures escape as exceptions.
            if (tickerResponse?.Data == null || tickerResponse.Data.Count == 0 || tickerResponse.Code != OkxConstants.CodeSuccess)
            {
                _logger.LogWarning(OkxConstants.LogMsgTickerApiFailed, tickerResponse?.Code);
                return Array.Empty<TickerData>();
            }
            
            // 转换为领域模型
            var tickers = new List<TickerData>(tickerResponse.Data.Count);
            // Counts the records that ParseTickerItem rejected, which happens only for a missing
            // instId, and is logged next to the success count.
            int parseFailCount = 0;
            
            foreach (var ticker in tickerResponse.Data)
            {
                var tickerData = ParseTickerItem(ticker);
                if (tickerData != null)
                {
                    tickers.Add(tickerData);
                }
                else
                {
                    parseFailCount++;
                }
            }
            
            stopwatch.Stop();
            _logger.LogInformation(OkxConstants.LogMsgTickerSuccess, tickers.Count, parseFailCount, stopwatch.ElapsedMilliseconds);
            
            return tickers;
        }
        catch (HttpRequestException httpEx)
        {
            // The three catches differ only in their log message: each stops the timer, logs and
            // rethrows the original exception, and a cancellation falls through to the last one.
            stopwatch.Stop();
            _logger.LogError(httpEx, OkxConstants.LogMsgTickerHttpFailed, stopwatch.ElapsedMilliseconds, httpEx.Message);
            throw;
        }
        catch (JsonException jsonEx)
        {
            stopwatch.Stop();
            _logger.LogError(jsonEx, OkxConstants.LogMsgTickerJsonFailed, stopwatch.ElapsedMilliseconds, jsonEx.Message);
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, OkxConstants.LogMsgTickerUnknownError, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }
    
    private static TickerData? ParseTickerItem(TickerRecord ticker)
    {
        if (string.IsNullOrEmpty(ticker.InstId))
            return null;
        
        // The return values are ignored, so a missing or malformed field leaves its value at 0
        // instead of discarding the whole ticker.
        ParseDecimal(ticker.Last, out var lastPrice);
        ParseDecimal(ticker.Open24h, out var openPrice);
        ParseDecimal(ticker.VolCcy24h, out var quoteVolume);
        ParseDecimal(ticker.High24h, out var highPrice);
        ParseDecimal(ticker.Low24h, out var lowPrice);
        ParseDecimal(ticker.BidPx, out var bidPrice);
        ParseDecimal(ticker.AskPx, out var askPrice);
        
        decimal priceChangePercent = 0;
        // Guards the division: with open 100 and last 105 the change is (105 - 100) / 100 * 100 =
        // 5, and a zero or unparsed open gives 0.
        if (openPrice != 0)
        {
            priceChangePercent = (lastPrice - openPrice) / openPrice * 100;
        }
        
        // Volume is volCcy24h multiplied by the last price; for example, 2,000 times 30 gives
        // 60,000, and it is 0 if either field is missing.
        var volume = quoteVolume * lastPrice;
        
        return new TickerData(
            symbol: ticker.InstId!,
            lastPrice: lastPrice,
            priceChangePercent: priceChangePercent,
            longShortRatio: 0,  // 永续合约 API 无多空比数据
            volume: volume,
            highPrice: highPrice,
            lowPrice: lowPrice,
            bidPrice: bidPrice,
            askPrice: askPrice,
            exchange: StringTable.GetString17());
    }
    
    /// <summary>
    /// Accepts surrounding whitespace, a sign, a decimal point, thousands separators and an
    /// exponent under the invariant culture, so "1,234.5" and "1.5E-3" parse while currency symbols
    /// and parentheses do not; on failure, result is 0 and false is returned.
    /// </summary>
    private static bool ParseDecimal(string? value, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        return decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingWhite 
            | System.Globalization.NumberStyles.AllowTrailingWhite 
            | System.Globalization.NumberStyles.AllowLeadingSign 
            | System.Globalization.NumberStyles.AllowDecimalPoint
            | System.Globalization.NumberStyles.AllowThousands
            | System.Globalization.NumberStyles.AllowExponent,
            System.Globalization.CultureInfo.InvariantCulture,
            out result);
    }
    
    // OKX 永续合约行情 API 响应模型
    private sealed class TickerResponse
    {
        /// <summary>
        /// Only code and data are mapped; System.Text.Json skips any other top-level fields by
        /// default.
        /// </summary>
        [JsonPropertyName("code")]
        public string? Code { get; set; }
        
        [JsonPropertyName("data")]
        public List<TickerRecord>? Data { get; set; }
    }
    
    /// <summary>
    /// Numeric fields are declared as nullable strings, so the JSON must carry them as strings or
    /// null; ParseDecimal converts the ones that ParseTickerItem reads.
    /// </summary>
    private sealed class TickerRecord
    {
        [JsonPropertyName("instId")]
        public string? InstId { get; set; }
        
        [JsonPropertyName("last")]
        public string? Last { get; set; }
        
        [JsonPropertyName("open24h")]
        public string? Open24h { get; set; }
        
        [JsonPropertyName("high24h")]
        public string? High24h { get; set; }
        
        [JsonPropertyName("low24h")]
        public string? Low24h { get; set; }
        
        [JsonPropertyName("vol24h")]
        public string? Vol24h { get; set; }
        
        [JsonPropertyName("volCcy24h")]
        public string? VolCcy24h { get; set; }
        
        [JsonPropertyName("bidPx")]
        public string? BidPx { get; set; }
        
        [JsonPropertyName("askPx")]
        public string? AskPx { get; set; }
        
        [JsonPropertyName("ts")]
        public string? Ts { get; set; }
    }
}
