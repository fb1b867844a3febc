/*
 * Fetches the account's USDT futures fills from the signed fills endpoint, either as one capped
 * page or page by page with a trade-id cursor. Both paths first load the stored credential and
 * return an empty result if it is missing or invalid. They then build a query string, call
 * GetSigned, and pass the fill list through MapToTrades, which drops fills it cannot map and turns
 * the rest into UserTradeRecord objects. Numeric and time fields are parsed with the invariant
 * culture and fall back to zero.
 */
using System.Globalization;
using System.Net.Http;
using Balances;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.Credentials;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData;

public sealed class BitgetUsdtFuturesUserTradeHistoryService : BitgetAuthenticatedHttpService, IUserTradeHistoryService
{
    /// <summary>
    /// Caps the page size of each request, so a caller asking for 250 sends limit=100.
    /// </summary>
    private const int MaxLimit = 100;
    private const string ProductType = "USDT-FUTURES";
    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel => "USDT Futures";

    public string ExchangeId => BitgetCredentialStorage.DefaultExchangeId;

    public TradeSystem.Core.Common.MarketType MarketType => TradeSystem.Core.Common.MarketType.Futures;

    /// <summary>
    /// 合约成交流水端点按全账户成交扫描；symbol 为可选过滤项（传 null 返回所有合约的成交）。
    /// </summary>
    public bool RequiresSymbol => false;

    public BitgetUsdtFuturesUserTradeHistoryService(HttpClient httpClient, ICredentialStorage credentialStorage, ILogger<BitgetUsdtFuturesUserTradeHistoryService> logger, IServerTimeSynchronizer timeSynchronizer) : base(httpClient, logger, timeSynchronizer) => _credentialStorage = credentialStorage;

    /// <summary>
    /// Makes a single request with no paging, so at most one capped page comes back.
    /// </summary>
    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(string? symbol = null, long? startTime = null, long? endTime = null, int limit = MaxLimit)
    {
        Logger.LogInformation("[BitgetUsdtFutures] GetTradeHistory 开始执行 Symbol={Symbol}, Limit={Limit}", symbol ?? "(全部)", limit);
        var credential = await _credentialStorage.Get(BitgetCredentialStorage.DefaultExchangeId).ConfigureAwait(false);
        if (credential == null || !credential.IsValid)
        {
            Logger.LogWarning("[BitgetUsdtFutures] GetTradeHistory 未检测到有效凭据，返回空列表");
            // A missing credential gives an empty list, not an exception.
            return [];
        }

        var queryLimit = Math.Min(limit, MaxLimit);
        try
        {
            var queryString = $"productType={ProductType}&limit={queryLimit}";
            // Without a symbol the query covers fills of all contracts.
            if (!string.IsNullOrEmpty(symbol))
                queryString += $"&symbol={symbol}";
            if (startTime.HasValue)
                queryString += $"&startTime={startTime.Value}";
            if (endTime.HasValue)
                queryString += $"&endTime={endTime.Value}";

            var response = await GetSigned<BitgetUsdtFuturesFillWsMessage>("/api/v2/mix/order/fills", queryString, credential).ConfigureAwait(false);
            var result = MapToTrades(response.Data?.FillList);
            Logger.LogInformation("[BitgetUsdtFutures] GetTradeHistory 完成 Count={Count}", result.Count);
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[BitgetUsdtFutures] GetTradeHistory 执行过程中发生异常");
            // The error is logged and then rethrown, so callers still see the failure.
            throw;
        }
    }

    /// <summary>
    /// 游标分页版本：以上一批最小 TradeId 为游标，返回 (trades, nextCursor=本批最小 TradeId.ToString())
    /// 不足 limit 条 → nextCursor = null（表示已到底）
    /// </summary>
    public async Task<(IReadOnlyList<IUserTrade> Trades, string? NextCursor)> GetTradeHistoryByCursor(string symbol, string? cursor, int limit)
    {
        // Unlike GetTradeHistory, the cursor version requires a symbol.
        if (string.IsNullOrEmpty(symbol))
            throw new ArgumentException("Symbol 不能为空", nameof(symbol));

        var credential = await _credentialStorage.Get(BitgetCredentialStorage.DefaultExchangeId).ConfigureAwait(false);
        if (credential == null || !credential.IsValid)
        {
            Logger.LogWarning("[BitgetUsdtFutures] cursor 未检测到有效凭据，返回空列表");
            return (Array.Empty<IUserTrade>(), null);
        }

        var queryLimit = Math.Min(limit, MaxLimit);
        string q = $"productType={ProductType}&symbol={symbol}&limit={queryLimit}";
        // The cursor becomes idLessThan, so each later page asks only for fills with ids below the
        // smallest id already seen. A null cursor sends no such filter.
        if (!string.IsNullOrEmpty(cursor))
            q += $"&idLessThan={cursor}";

        var response = await GetSigned<BitgetUsdtFuturesFillWsMessage>("/api/v2/mix/order/fills", q, credential).ConfigureAwait(false);
        var fillList = MapToTrades(response.Data?.FillList);
        string? nextCursor = null;
        // A short page counts as the last one. The server page size is checked, since unmappable
        // fills are dropped from the mapped list.
        if ((response.Data?.FillList?.Count ?? 0) >= queryLimit)
        {
            // 取最小 TradeId 字符串作为下一次游标
            long minId = long.MaxValue;
            // Ids that are not positive are skipped. If no mapped fill has a positive id, minId
            // stays at MaxValue and nextCursor remains null. For example, ids 905, 902 and 910
            // give the cursor "902".
            for (int ii = 0; ii < fillList.Count; ii++)
            {
                if (fillList[ii].TradeId > 0 && fillList[ii].TradeId < minId)
                    minId = fillList[ii].TradeId;
            }
            if (minId != long.MaxValue)
                nextCursor = minId.ToString(CultureInfo.InvariantCulture);
        }
        return (fillList, nextCursor);
    }

    private static List<IUserTrade> MapToTrades(List<BitgetUsdtFuturesFillWsItem>? dtos)
    {
        // A null or empty list maps to a new empty list.
        if (dtos == null || dtos.Count == 0)
            return [];

        var result = new List<IUserTrade>(dtos.Count);
        foreach (var dto in dtos)
        {
            var trade = MapToTrade(dto);
            if (trade != null)
                result.Add(trade);
        }
        return result;
    }

    private static IUserTrade? MapToTrade(BitgetUsdtFuturesFillWsItem dto)
    {
        if (string.IsNullOrEmpty(dto.Symbol) || string.IsNullOrEmpty(dto.TradeId))
            return null;

        // A fill is dropped if its trade id is missing or not a whole number, since the cursor
        // depends on it.
        if (!long.TryParse(dto.TradeId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tradeId))
            return null;

        long orderId = 0;
        // OrderId stays 0 when the field is missing; TryParse also writes 0 when parsing fails.
        if (!string.IsNullOrEmpty(dto.OrderId))
            long.TryParse(dto.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out orderId);

        var price = ParseDecimal(dto.Price);
        var qty = ParseDecimal(dto.BaseVolume);
        // A fill is dropped if its price or quantity is zero, negative or unparseable.
        if (qty <= 0 || price <= 0) return null;

        // The match is case-sensitive and only exact "buy" or "sell" counts; any other value
        // becomes Buy.
        var side = dto.Side switch { var sd when sd == "buy" => OrderSide.Buy, var sd when sd == "sell" => OrderSide.Sell, _ => OrderSide.Buy };

        // Only "maker", in any letter case, sets IsMaker; every other scope counts as not maker.
        var isMaker = string.Equals(dto.TradeScope, "maker", StringComparison.OrdinalIgnoreCase);

        decimal fee = 0;
        string? feeCoin = null;
        if (dto.FeeDetail != null && dto.FeeDetail.Count > 0)
        {
            // Only the first fee entry is used, and its absolute value is taken, so "-0.012"
            // becomes 0.012.
            var fd = dto.FeeDetail[0];
            fee = Math.Abs(ParseDecimal(fd.TotalFee));
            feeCoin = fd.FeeCoin;
        }

        var realizedPnl = ParseDecimal(dto.Profit);

        // CTime is preferred. UTime is used when CTime is missing, unparseable or zero; if both
        // fail, the time is 0.
        var time = ParseTimestamp(dto.CTime);
        if (time == 0) time = ParseTimestamp(dto.UTime);

        // A missing fee coin is passed as an empty string.
        return new UserTradeRecord(dto.Symbol, tradeId, orderId, side, price, qty, realizedPnl, fee, feeCoin ?? string.Empty, time, isMaker);
    }

    private static decimal ParseDecimal(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }

    private static long ParseTimestamp(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // Returning 0 here doubles as the "absent" signal that triggers the UTime fallback.
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
