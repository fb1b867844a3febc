/*
 * Downloads a full spot ticker snapshot over REST and turns each row into a TickerData for the
 * screener. GetTickers times the request with a Stopwatch and logs the status and payload size. It
 * answers an empty or non-matching response with an empty list, and otherwise feeds every row
 * through MapTicker, counting the ones it drops. MapTicker parses the string fields via
 * TryParseDecimal, where unparseable values become 0, and derives the 24h change percentage. The
 * private TickerResponse and TickerItem classes serve only as JSON shapes for System.Text.Json.
 */
namespace TradeSystem.Services.Okx.Spot.MarketData;

using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Strings;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Screener;
using Microsoft.Extensions.Logging;

/// <summary>
/// OKX 现货全量 Ticker 服务,通过 REST 接口拉取平台现货交易对的行情快照,
/// 供条件筛选器 (Screener) 使用。
/// <para>
/// 数值解析使用 <see cref="NumberStyles.Float"/> + <see cref="NumberStyles.AllowThousands"/> 与
/// <see cref="CultureInfo.InvariantCulture"/>;单条解析失败的字段记为 0。
/// </para>
/// </summary>
public sealed class OkxSpotTickerService : ITickerService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<OkxSpotTickerService> _logger;

    /// <inheritdoc />
    public string ExchangeId => StringTable.GetString2();

    /// <inheritdoc />
    public TradeSystem.Core.Common.MarketType MarketType => TradeSystem.Core.Common.MarketType.Spot;

    /// <summary>
    /// 初始化 <see cref="OkxSpotTickerService"/> 的新实例。
    /// </summary>
    /// <param name="httpClient">注入的 <see cref="HttpClient"/> (复用连接池)。</param>
    /// <param name="logger">日志记录器。</param>
    public OkxSpotTickerService(HttpClient httpClient, ILogger<OkxSpotTickerService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(StringTable.GetString203());
        // The stopwatch starts before the request, so every log line, including those for
        // failures, reports the time elapsed since the call began.
        Stopwatch timer = Stopwatch.StartNew();
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                StringTable.GetString204(), cancellationToken).ConfigureAwait(false);
            // Elapsed time is captured and logged with the status code before
            // EnsureSuccessStatusCode runs, so a rejected status is still recorded with its
            // timing.
            long firstByteMs = timer.ElapsedMilliseconds;
            _logger.LogInformation(StringTable.GetString205(), (int)response.StatusCode, firstByteMs);
            response.EnsureSuccessStatusCode();

            string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogDebug(StringTable.GetString206(), content.Length);

            TickerResponse? body = JsonSerializer.Deserialize<TickerResponse>(content);
            // An empty Data list is treated like a mismatched code: a warning plus an empty array,
            // no exception. Only Code is logged, because TickerResponse maps no message field.
            if (body?.Data == null || body.Data.Count == 0 || body.Code != StringTable.GetString19())
            {
                _logger.LogWarning(StringTable.GetString207(), body?.Code);
                return Array.Empty<TickerData>();
            }

            // Capacity matches the raw row count, which is the upper bound once skipped rows are
            // removed.
            List<TickerData> items = new List<TickerData>(body.Data.Count);
            int skipCount = 0;
            foreach (TickerItem raw in body.Data)
            {
                // Rows rejected by MapTicker are counted rather than thrown, so one malformed row
                // cannot fail the whole snapshot.
                TickerData? ticker = MapTicker(raw);
                if (ticker != null)
                {
                    items.Add(ticker);
                }
                else
                {
                    skipCount++;
                }
            }

            timer.Stop();
            // Logs the kept count, the skipped count and the total time; kept plus skipped always
            // equals the raw row count.
            _logger.LogInformation(StringTable.GetString208(), items.Count, skipCount, timer.ElapsedMilliseconds);
            return items;
        }
        catch (HttpRequestException httpEx)
        {
            // HTTP failures land here, including the non-2xx status from EnsureSuccessStatusCode;
            // the timer is stopped so the logged time covers the failed attempt.
            timer.Stop();
            _logger.LogError(httpEx, StringTable.GetString209(), timer.ElapsedMilliseconds, httpEx.Message);
            throw;
        }
        catch (JsonException jsonEx)
        {
            // Malformed JSON from Deserialize ends up here; the specific handlers must come before
            // the general Exception one.
            timer.Stop();
            _logger.LogError(jsonEx, StringTable.GetString210(), timer.ElapsedMilliseconds, jsonEx.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Anything else, such as cancellation, is logged without a message argument and
            // rethrown unchanged.
            timer.Stop();
            _logger.LogError(ex, StringTable.GetString211(), timer.ElapsedMilliseconds);
            throw;
        }
    }

    /// <summary>
    /// 将 OKX ticker 原始数据映射为 <see cref="TickerData"/>;
    /// instId 缺失即返回 null,不向上抛出;其余字段解析失败记为 0。
    /// </summary>
    private static TickerData? MapTicker(TickerItem raw)
    {
        // A missing instId is the only reason a row is rejected.
        if (string.IsNullOrEmpty(raw.InstId))
        {
            return null;
        }

        // Return values are ignored: a failed parse leaves the out value at 0, and that 0 is what
        // the row carries.
        TryParseDecimal(raw.Last, out decimal price);
        TryParseDecimal(raw.Open24h, out decimal open);
        // Volume is taken from volCcy24h, not vol24h.
        TryParseDecimal(raw.VolCcy24h, out decimal volume);
        TryParseDecimal(raw.High24h, out decimal high);
        TryParseDecimal(raw.Low24h, out decimal low);
        TryParseDecimal(raw.BidPx, out decimal bidPx);
        TryParseDecimal(raw.AskPx, out decimal askPx);

        // 24h 涨跌幅 (%),通用化计算 — 避免下游重复实现
        decimal changeRate = default;
        // A zero open, including one that failed to parse, skips the division, so changeRate stays
        // 0 instead of throwing DivideByZeroException.
        if (open != decimal.Zero)
        {
            // For example, last 105 and open 100 give (105 - 100) / 100 * 100 = 5, a 5% rise; last
            // 95 gives -5.
            changeRate = (price - open) / open * 100m;
        }

        return new TickerData(
            raw.InstId,
            price,
            changeRate,
            0L,
            volume,
            high,
            low,
            bidPx,
            askPx,
            StringTable.GetString17());
    }

    private static bool TryParseDecimal(string? value, out decimal result)
    {
        // Null, empty or whitespace-only input returns false with result 0 without calling
        // decimal.TryParse.
        if (string.IsNullOrWhiteSpace(value))
        {
            result = default;
            return false;
        }

        // Float plus AllowThousands under the invariant culture accepts forms like "1,234.5" or
        // "1e-5" whatever the machine's locale; on failure TryParse sets result to 0.
        return decimal.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// JSON shape of the response; only code and data are read.
    /// </summary>
    private sealed class TickerResponse
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("data")]
        public List<TickerItem>? Data { get; set; }
    }

    /// <summary>
    /// One ticker row; every number arrives as a string and is parsed in MapTicker.
    /// </summary>
    private sealed class TickerItem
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
