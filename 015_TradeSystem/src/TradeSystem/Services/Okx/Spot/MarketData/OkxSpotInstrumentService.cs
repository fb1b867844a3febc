/*
 * Fetches the exchange's spot instrument list over REST with the injected HttpClient and maps each
 * usable entry to an Instrument. GetInstruments drives the whole flow: it sends the request,
 * checks the status, deserializes the JSON, filters entries by instId and state, derives scales
 * through CountDecimalPlaces, then sorts by symbol. The class keeps no mutable state beyond its
 * two injected dependencies, so calls need no particular order.
 */
namespace TradeSystem.Services.Okx.Spot.MarketData;

using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlgoOrderModels;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

/// <summary>
/// OKX 现货交易对(SPOT)列表服务,通过 REST 接口拉取平台现货交易对,
/// 供交易对列表 / 账户持仓识别 / Screener 筛选等跨模块使用。
/// </summary>
/// <remarks>
/// 契约要点:
/// <list type="bullet">
///   <item><description>由注入的 <see cref="HttpClient"/> 发送请求;响应 code 非成功或数据为空时记录 Warning 并返回空列表</description></item>
///   <item><description>tickSz / lotSz 按字符串截尾零统计小数位数</description></item>
///   <item><description>请求或解析异常记录 Error 后向上抛出</description></item>
///   <item><description>按 Symbol 字典序稳定排序,避免后续 UI/分组/diff 受原始响应顺序扰动</description></item>
/// </list>
/// <para>MarketType 统一置为 <c>MarketType.Spot</c>:在专属现货 service 中硬编码即可,无需调用方关心。</para>
/// </remarks>
public sealed class OkxSpotInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<OkxSpotInstrumentService> _logger;

    /// <summary>
    /// 初始化 <see cref="OkxSpotInstrumentService"/> 的新实例。
    /// </summary>
    /// <param name="httpClient">注入的 <see cref="HttpClient"/>(复用连接池)。</param>
    /// <param name="logger">日志记录器。</param>
    public OkxSpotInstrumentService(HttpClient httpClient, ILogger<OkxSpotInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        // The URL is logged at Information before the request, so a failed call still leaves the
        // endpoint in the log.
        string url = StringTable.GetString198();
        _logger.LogInformation(StringTable.GetString199(), url);
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // A non-2xx status throws HttpRequestException here, which reaches the catch below
            // rather than the empty-list path.
            response.EnsureSuccessStatusCode();
            string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            InstrumentsResponse? body = JsonSerializer.Deserialize<InstrumentsResponse>(content);
            // A null body, a Code different from StringTable.GetString19() or missing Data all
            // yield an empty array instead of an exception; body?. lets the warning still log when
            // deserialization returned null.
            if (body == null || body.Code != StringTable.GetString19() || body.Data == null)
            {
                _logger.LogWarning(StringTable.GetString200(), body?.Code, body?.Msg);
                return Array.Empty<Instrument>();
            }

            List<Instrument> items = new List<Instrument>();
            foreach (InstrumentInfo item in body.Data)
            {
                // Entries without an instId are dropped silently, since the symbol is needed both
                // for Instrument and for the sort.
                if (string.IsNullOrEmpty(item.InstId)) { continue; }

                // Only two state values pass, compared case-insensitively; any other state,
                // including null, skips the entry.
                if (!string.Equals(item.State, StringTable.GetString132(), StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(item.State, StringTable.GetString174(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For example, tickSz "0.01" gives price scale 2 and lotSz "0.00000001" gives
                // quantity scale 8.
                int priceScale = CountDecimalPlaces(item.TickSz);
                int quantityScale = CountDecimalPlaces(item.LotSz);
                // Of the two accepted states, only the GetString174 one marks the instrument
                // online, so the other is kept but flagged offline.
                bool isOnline = string.Equals(item.State, StringTable.GetString174(), StringComparison.OrdinalIgnoreCase);
                // Spot 产品没有合约乘数概念,乘数 = 1m(契约常量)。
                items.Add(new Instrument(
                    StringTable.GetString2(),
                    item.InstId,
                    MarketType.Spot,
                    priceScale,
                    quantityScale,
                    item.BaseCcy ?? string.Empty,
                    item.QuoteCcy ?? string.Empty,
                    isOnline,
                    1m,
                    null));
            }

            // Ordinal comparison makes the order independent of the current culture.
            items.Sort(static (a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            _logger.LogInformation(StringTable.GetString201(), items.Count);
            return items;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation and JSON errors, is logged with its stack
            // and rethrown with throw; so the caller sees the original exception.
            _logger.LogError(ex, StringTable.GetString202());
            throw;
        }
    }

    /// <summary>
    /// 将 OKX 返回的步长 / 最小变动价格字符串按小数点统计有效小数位数
    /// (截去尾零,如 "0.0100" → 2;无小数点或小数部分全为零时返回 0)。
    /// 空值返回 2。
    /// </summary>
    /// <param name="value">OKX REST 返回的步长 / 成交单位字符串,如 "0.0001" / "0.00000001"。</param>
    /// <returns>非负的小数位数 (0 表示整数)。</returns>
    private static int CountDecimalPlaces(string? value)
    {
        // A missing step string falls back to 2 decimal places rather than 0.
        if (string.IsNullOrEmpty(value))
        {
            return 2;
        }

        // TrimEnd 尾零;无小数点时返回 0
        string trimmed = value.TrimEnd('0');
        // Trailing zeros are removed first, so "0.0100" becomes "0.01"; an integer string like
        // "10" trims to "1", which has no dot and returns 0.
        int dotIndex = trimmed.IndexOf('.');
        if (dotIndex < 0)
        {
            return 0;
        }

        // Counts the digits after the dot: "0.01" has length 4 and its dot at index 1, so 4 - 1 -
        // 1 = 2; "1.0" trims to "1.", giving 2 - 1 - 1 = 0.
        return trimmed.Length - dotIndex - 1;
    }
}
