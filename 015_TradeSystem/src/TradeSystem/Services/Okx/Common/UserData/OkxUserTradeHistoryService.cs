/*
 * Fetches the account's own fills from OKX's /api/v5/trade/fills endpoint for one instrument type
 * and maps each one to IUserTrade. Both public methods first load credentials from storage and
 * return an empty result when none exist. They then cap the page size at 100, send a signed GET
 * through the base class, and treat any response code other than "0" as an empty result. Every row
 * passes through ConvertToUserTrade, which drops rows that have no id, no price or no positive
 * size, and scales swap sizes by the instrument's contract size. GetTradeHistory returns a single
 * page for an optional symbol and time window, while GetTradeHistoryByCursor pages backwards and
 * hands back the smallest BillId it saw as the next after cursor.
 */
using System.Globalization;
using System.Text.Json;
using AlgoOrderModels;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Okx.Swap.MarketData;

namespace TradeSystem.Services.Okx.Common.UserData;

/// <summary>
/// OKX 成交流水服务（/api/v5/trade/fills），现货/永续共用，按 InstType 区分。
/// <para>
/// <c>fills</c> 端点 <c>limit</c> 最大只有 100，单次请求会被截到 100 条。
/// </para>
/// <para>
/// <b>单位换算：</b>现货 <c>sz</c>=币数量且 <c>fillPx</c> 是成交价，直接对齐 IUserTrade；
/// 合约 <c>sz</c> 是张数，必须乘 contractVal 折算真实币数量（去 instrumentService 缓存取）。
/// </para>
/// <para>
/// <b>fee 符号：</b>用 |fee|。feeCcy 为手续费币种。
/// </para>
/// </summary>
public sealed class OkxUserTradeHistoryService : OkxAuthenticatedHttpService, IUserTradeHistoryService
{
    private readonly ICredentialStorage _credentialStorage;
    private readonly MarketType _marketType;
    /// <summary>
    /// Consulted only when _instType equals the swap inst type, and when it is null swap sizes stay
    /// unscaled with a factor of 1.
    /// </summary>
    private readonly OkxSwapInstrumentService? _swapInstrumentService; // 合约面值换算（仅永续传）
    private readonly string _marketTypeLabel;
    /// <summary>
    /// Sent as the instType query parameter on every request, and compared with the swap constant
    /// to decide whether sizes are converted.
    /// </summary>
    private readonly string _instType;

    protected override string MarketTypeLabel => _marketTypeLabel;

    /// <summary>交易所标识。</summary>
    public string ExchangeId => TradeSystemExchangeService.Okx;

    /// <summary>市场类型（Swap / Spot）。</summary>
    public MarketType MarketType => _marketType;

    /// <summary>OKX fills 支持全市场查（symbol 可空）。</summary>
    public bool RequiresSymbol => false;

    /// <summary>构造。swapInstrumentService 仅永续传（用于张数换币数量）。</summary>
    public OkxUserTradeHistoryService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger logger,
        IServerTimeSynchronizer timeSynchronizer,
        MarketType marketType,
        string instType,
        string marketTypeLabel,
        OkxSwapInstrumentService? swapInstrumentService = null)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _marketType = marketType;
        _instType = instType;
        _marketTypeLabel = marketTypeLabel;
        _swapInstrumentService = swapInstrumentService;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        Logger.LogInformation("{MarketType} {InstType} 拉取成交流水，limit={Limit}",
            MarketTypeLabel, _instType, limit);

        try
        {
            var credentials = await _credentialStorage.Get(ExchangeId);
            if (credentials == null)
            {
                Logger.LogWarning("{MarketType} 未找到 OKX 凭证(Okx)，无法拉取成交流水", MarketTypeLabel);
                return Array.Empty<IUserTrade>();
            }

            // Callers may pass a limit above 100 (the default is 500), but the query never asks
            // for more than 100 rows, so this returns at most a single page.
            string queryString = BuildLimitQuery(symbol, startTime, endTime, limit);
            var data = await GetSigned<OkxFillsResponse>("/api/v5/trade/fills", queryString, credentials);

            // A non-zero code is logged and yields an empty list rather than an exception, while
            // exceptions from the request itself are logged and rethrown below.
            if (data.Code != "0")
            {
                Logger.LogWarning("{MarketType} 拉取成交流水失败，code={Code} msg={Msg}",
                    MarketTypeLabel, data.Code, data.Msg);
                return Array.Empty<IUserTrade>();
            }

            // A missing data array counts as an empty page, and rows dropped by conversion can
            // make the result shorter than the response.
            var items = data.Data ?? new List<OkxFill>();
            var trades = new List<IUserTrade>(items.Count);
            foreach (var item in items)
            {
                var trade = ConvertToUserTrade(item);
                if (trade != null) trades.Add(trade);
            }

            Logger.LogInformation("{MarketType} 成交流水获取成功，本次共 {Count} 笔",
                MarketTypeLabel, trades.Count);
            return trades;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{MarketType} 获取成交流水异常", MarketTypeLabel);
            // A bare throw rethrows with the original stack after logging, so callers still see
            // the failure.
            throw;
        }
    }

    private string BuildLimitQuery(string? symbol, long? startTime, long? endTime, int limit)
    {
        // For example, a limit of 500 becomes 100 and a limit of 20 stays 20, while zero or
        // negative values pass through unchanged.
        int fetchLimit = Math.Min(limit, 100);
        string queryString = $"instType={_instType}&limit={fetchLimit}";

        // Each filter is appended only when it is supplied, so without a symbol the fills of every
        // instrument of _instType come back.
        if (!string.IsNullOrEmpty(symbol))
        {
            queryString += $"&instId={symbol}";
        }
        if (startTime.HasValue)
        {
            // startTime and endTime are sent verbatim as begin and end, with no unit conversion.
            queryString += $"&begin={startTime.Value}";
        }
        if (endTime.HasValue)
        {
            queryString += $"&end={endTime.Value}";
        }

        return queryString;
    }

    /// <summary>
    /// OKX 单笔 fill → IUserTrade。
    /// 合约 sz 张数 → 乘 contractVal 折真币数量；是否 Maker 由 execType 判定。
    /// 返回 null 时调用方跳过该笔（解析失败的脏数据）。
    /// </summary>
    private IUserTrade? ConvertToUserTrade(OkxFill item)
    {
        // Rows that lack an instrument or trade id cannot be identified, so they are skipped.
        if (string.IsNullOrEmpty(item.InstId) || string.IsNullOrEmpty(item.TradeId))
        {
            return null;
        }

        // 解析价格/数量/手续费/时间戳（OKX 用字符串承载 decimal/long，需 TryParse）
        if (!decimal.TryParse(item.FillPx, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal price) ||
            !decimal.TryParse(item.FillSz, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal rawQty) ||
            rawQty <= 0)
        {
            return null;
        }

        // 合约折算：张数 × contractVal = 真币数量；现货 sz 本身就是币，直接用
        decimal contractSize = _instType == OkxApiConfig.InstTypeSwap && _swapInstrumentService != null
            ? _swapInstrumentService.GetContractSizeOrDefault(item.InstId)
            : 1m;
        // For example, 3 contracts with a contract size of 0.01 give 0.03 coin, and for spot the
        // factor is 1 so 3 stays 3.
        decimal realSize = rawQty * contractSize;

        // Fee, pnl and ts are optional, so a failed parse leaves the out value at 0 instead of
        // dropping the row.
        decimal.TryParse(item.Fee, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal fee);
        decimal.TryParse(item.Pnl, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pnl);
        long.TryParse(item.Ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out long timestamp);

        // fee 取绝对值
        decimal feeAbs = Math.Abs(fee);

        // Any side that is not a case-insensitive match for the buy constant, including null or an
        // unknown value, maps to Sell.
        var side = string.Equals(item.Side, OkxApiConfig.SideBuy, StringComparison.OrdinalIgnoreCase)
            ? OrderSide.Buy
            : OrderSide.Sell;
        bool isMaker = string.Equals(item.ExecType, OkxApiConfig.ExecTypeMaker, StringComparison.OrdinalIgnoreCase);

        long tradeIdLong = 0;
        // A non-numeric or missing TradeId or OrdId turns into 0 rather than rejecting the fill.
        long.TryParse(item.TradeId, NumberStyles.Integer, CultureInfo.InvariantCulture, out tradeIdLong);

        long orderIdLong = 0;
        long.TryParse(item.OrdId, NumberStyles.Integer, CultureInfo.InvariantCulture, out orderIdLong);

        // commissionAsset falls back to the USDT quote constant when feeCcy is absent, and the
        // commission is the absolute fee, so a fee of -0.12 is reported as 0.12.
        return new OkxUserTrade(
            symbol: item.InstId,
            tradeId: tradeIdLong,
            orderId: orderIdLong,
            side: side,
            price: price,
            qty: realSize,
            realizedPnl: pnl,
            commission: feeAbs,
            commissionAsset: item.FeeCcy ?? OkxApiConfig.QuoteUsdt,
            timestamp: timestamp,
            isMaker: isMaker
        );
    }

    /// <summary>
    /// OKX 游标分页拉取成交流水。
    /// <para>
    /// fills 端点最大 limit=100，用上一批最小 BillId 作游标继续拉取。首次调用 cursor 传 null（从最新开始）。
    /// </para>
    /// </summary>
    /// <param name="symbol">合约 ID（如 ETH-USDT-SWAP），必填</param>
    /// <param name="cursor">上一批最小 BillId；首次传 null</param>
    /// <param name="limit">单批条数（会被 fills 端点 ≤100 限制）</param>
    public async Task<(IReadOnlyList<IUserTrade> Trades, string? NextCursor)> GetTradeHistoryByCursor(
        string symbol,
        string? cursor,
        int limit)
    {
        // Unlike GetTradeHistory, cursor paging needs an instrument and throws instead of
        // returning an empty result.
        if (string.IsNullOrEmpty(symbol))
        {
            throw new ArgumentException("OKX fills 游标翻页必填 symbol", nameof(symbol));
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials == null)
        {
            Logger.LogWarning("{MarketType} 未找到 OKX 凭证(Okx)，无法拉取成交流水", MarketTypeLabel);
            // Returns a null next cursor, the same value an exhausted or failed page produces.
            return (Array.Empty<IUserTrade>(), null);
        }

        int fetchLimit = Math.Min(limit, 100);
        string queryString = $"instType={_instType}&instId={symbol}&limit={fetchLimit}";
        if (!string.IsNullOrEmpty(cursor))
        {
            // The cursor is sent as the after parameter (rows older than it). A null or empty cursor sends none, which
            // starts from the newest rows.
            queryString += $"&after={cursor}";
        }

        // This call has no try/catch, so request or deserialization exceptions propagate without
        // being logged here.
        var data = await GetSigned<OkxFillsResponse>("/api/v5/trade/fills", queryString, credentials);
        if (data.Code != "0")
        {
            Logger.LogWarning("{MarketType} 拉取成交流水失败，code={Code} msg={Msg}",
                MarketTypeLabel, data.Code, data.Msg);
            return (Array.Empty<IUserTrade>(), null);
        }

        var items = data.Data ?? new List<OkxFill>();
        var trades = new List<IUserTrade>(items.Count);
        foreach (var item in items)
        {
            var trade = ConvertToUserTrade(item);
            if (trade != null) trades.Add(trade);
        }

        // 游标用本批最小 BillId（最早一条），作下一批的游标参数。
        string? nextCursor = null;
        // The cursor is computed over every returned row, including rows that ConvertToUserTrade
        // dropped, so malformed fills do not stall paging.
        if (items.Count > 0)
        {
            // Starting at long.MaxValue lets the first parsable BillId win, so for example ids
            // 905, 903 and 910 yield the cursor 903.
            long minBillId = long.MaxValue;
            bool any = false;
            foreach (var item in items)
            {
                if (long.TryParse(item.BillId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long bid) && bid < minBillId)
                {
                    minBillId = bid;
                    any = true;
                }
            }
            if (any)
            {
                nextCursor = minBillId.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Rows exist but none has a numeric BillId, so nextCursor stays null and paging
                // stops here.
                Logger.LogWarning("{MarketType} fills-history 本批 {Count} 条全无有效 BillId，游标丢失，本轮拉取将终止",
                    MarketTypeLabel, items.Count);
            }
        }

        // Logs only whether the cursors were present, not their values.
        Logger.LogDebug("{MarketType} 游标分页成交 symbol={Symbol} cursor={Has} count={Count} nextCursor={Has2}",
            MarketTypeLabel, symbol, cursor != null, trades.Count, nextCursor != null);

        return (trades, nextCursor);
    }
}
