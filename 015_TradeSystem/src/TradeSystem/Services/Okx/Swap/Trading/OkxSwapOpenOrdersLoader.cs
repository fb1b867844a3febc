/*
 * Loads a swap account's open orders through signed HTTP GET requests. LoadOpenOrders reads the
 * stored credential, queries limit orders, converts each with its contract size through the spot
 * loader's ConvertOrder, then appends trigger orders fetched by FetchPendingOrders.
 * FetchPendingOrders sends two algo-order queries that share basePath and the symbol filter but
 * use different query prefixes, merges their data, and expands each entry through
 * AddTriggerOrders. Failures differ by path: the limit-order path rethrows exceptions, while the
 * trigger path logs a warning and returns an empty list, so a trigger failure still leaves the
 * limit orders in the result.
 */
namespace TradeSystem.Services.Okx.Swap.Trading;

using System.Text.Json;
using AlgoOrderModels;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Okx.Common;
using TradeSystem.Services.Okx.Spot.Trading;
using TradeSystem.Services.Okx.Swap.MarketData;

/// <summary>
/// OKX 永续合约当前委托订单加载器。
/// </summary>
public sealed class OkxSwapOpenOrdersLoader
    : OkxAuthenticatedHttpService, IOpenOrdersLoader
{
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Supplies per-instrument contract sizes so contract counts can be scaled into quantities.
    /// </summary>
    private readonly OkxSwapInstrumentService _instrumentService;

    /// <summary>
    /// 初始化 <see cref="OkxSwapOpenOrdersLoader"/> 的新实例。
    /// </summary>
    /// <param name="httpClient">共享 HTTP 客户端。</param>
    /// <param name="credentialStorage">凭证存储。</param>
    /// <param name="instrumentService">合约信息服务。</param>
    /// <param name="logger">日志记录器。</param>
    /// <param name="timeSynchronizer">服务器时间同步器。</param>
    public OkxSwapOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        OkxSwapInstrumentService instrumentService,
        ILogger<OkxSwapOpenOrdersLoader> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _instrumentService = instrumentService;
    }

    protected override string MarketTypeLabel => StringTable.GetString107();

    public MarketType MarketType => MarketType.Swap;

    /// <summary>
    /// Returns limit orders first, then trigger orders appended after them. Missing credentials or
    /// a non-success code yield an empty list; any other failure is rethrown.
    /// </summary>
    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.GetString333(), symbol ?? StringTable.GetString334());

        try
        {
            // The credential is looked up under the key from GetString2; without it no request is
            // sent.
            var credential = await _credentialStorage.Get(StringTable.GetString2());
            if (credential == null)
            {
                Logger.LogWarning(StringTable.GetString335());
                return Array.Empty<ActiveOrder>();
            }

            var queryString = StringTable.GetString336();
            // The symbol filter is added only when non-empty, so null and an empty string both
            // query every instrument.
            if (!string.IsNullOrEmpty(symbol))
                queryString += StringTable.GetString188() + symbol;

            var limitResponse = await GetSigned<OrderListResponse>(
                StringTable.GetString337(), queryString, credential, cancellationToken);

            // Any code other than the GetString19 value gives an empty list instead of an
            // exception.
            if (limitResponse.Code != StringTable.GetString19())
            {
                Logger.LogWarning(
                    StringTable.GetString338(),
                    limitResponse.Code, limitResponse.Msg);
                return Array.Empty<ActiveOrder>();
            }

            var orders = limitResponse.Data ?? new List<OrderDetails>();
            var result = new List<ActiveOrder>(orders.Count);
            // Awaited only for its call on the instrument service; the returned size is discarded
            // and the loop reads each order's size through GetContractSizeOrDefault. With no
            // symbol it is called with an empty string.
            await _instrumentService.GetContractSize(symbol ?? string.Empty, cancellationToken);

            foreach (var item in orders)
            {
                var contractSize = _instrumentService.GetContractSizeOrDefault(item.InstId ?? string.Empty);
                var order = OkxSpotOpenOrdersLoader.ConvertOrder(item, MarketType.Swap, contractSize);
                // ConvertOrder returns a nullable value; orders it cannot convert are skipped.
                if (order.HasValue)
                    result.Add(order.Value);
            }

            // Always runs after the limit orders, so trigger orders are appended behind them in
            // the result.
            var triggerOrders = await FetchPendingOrders(
                StringTable.GetString105(), symbol, credential, cancellationToken);
            result.AddRange(triggerOrders);

            Logger.LogInformation(
                StringTable.GetString339(),
                result.Count, result.Count - triggerOrders.Count, triggerOrders.Count);
            return result;
        }
        catch (Exception ex)
        {
            // Cancellation also lands here; every failure is logged and rethrown, so callers can
            // tell "no orders" from "query failed".
            Logger.LogError(ex, StringTable.GetString340());
            throw;
        }
    }

    private async Task<List<ActiveOrder>> FetchPendingOrders(
        string basePath,
        string? symbol,
        ExchangeCredentials credential,
        CancellationToken cancellationToken)
    {
        try
        {
            // The first query's prefix comes from GetString328 and the second's from GetString331;
            // both end with the same basePath and symbol filter.
            var queryString = StringTable.GetString328() + basePath;
            if (!string.IsNullOrEmpty(symbol))
                queryString += StringTable.GetString188() + symbol;

            var firstResponse = await GetSigned<AlgoOrderListResponse>(
                StringTable.GetString329(), queryString, credential, cancellationToken);

            // Only the first response's code decides whether anything is returned.
            if (firstResponse.Code != StringTable.GetString19())
            {
                Logger.LogWarning(
                    StringTable.GetString330(),
                    firstResponse.Code, firstResponse.Msg);
                return new List<ActiveOrder>();
            }

            var queryString2 = StringTable.GetString331() + basePath;
            if (!string.IsNullOrEmpty(symbol))
                queryString2 += StringTable.GetString188() + symbol;

            var secondResponse = await GetSigned<AlgoOrderListResponse>(
                StringTable.GetString329(), queryString2, credential, cancellationToken);

            var allData = new List<AlgoOrderDetail>();
            if (firstResponse.Data != null)
                allData.AddRange(firstResponse.Data);
            // A failing second response is not fatal: its data is skipped while the first
            // response's data is kept.
            if (secondResponse.Code == StringTable.GetString19() && secondResponse.Data != null)
                allData.AddRange(secondResponse.Data);

            var result = new List<ActiveOrder>(allData.Count);
            foreach (var item in allData)
            {
                var contractSize = _instrumentService.GetContractSizeOrDefault(item.InstId ?? string.Empty);
                // The spot helper appends straight into result, using this order's own contract
                // size.
                OkxSpotOpenOrdersLoader.AddTriggerOrders(item, MarketType.Swap, result, contractSize);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception here, cancellation included, is logged as a warning and becomes an
            // empty list, so LoadOpenOrders still returns its limit orders.
            Logger.LogWarning(ex, StringTable.GetString332());
            return new List<ActiveOrder>();
        }
    }
}
