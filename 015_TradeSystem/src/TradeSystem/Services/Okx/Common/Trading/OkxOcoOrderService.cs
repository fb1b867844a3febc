/*
 * Places and cancels one-cancels-other algo orders on an exchange over signed HTTP calls,
 * producing result objects rather than throwing. PlaceOco loads stored credentials, asks the spot
 * or swap execution service for the trade mode, and converts the quantity to the instrument's
 * order units. It then builds an oco algo request with a fresh client id, posts it, and maps the
 * reply through MapResponse. CancelOcoList checks the exchange id and credentials, then hands the
 * cancel to the execution service matching the market type.
 */
namespace TradeSystem.Services.Okx.Common.Trading;

using System.Globalization;
using System.Net.Http;
using AlgoOrderModels;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Assets;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;

public sealed class OkxOcoOrderService : OkxAuthenticatedHttpService, IOcoOrderService
{
    private readonly ICredentialStorage credentialStorage;
    /// <summary>
    /// The spot and swap services are picked per call by MarketType; any type other than Swap uses
    /// the spot one.
    /// </summary>
    private readonly OkxOrderExecutionService spotExecutionService;
    private readonly OkxOrderExecutionService swapExecutionService;

    protected override string MarketTypeLabel => "OCO";

    public OkxOcoOrderService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        OkxOrderExecutionService spotExecutionService,
        OkxOrderExecutionService swapExecutionService,
        ILogger<OkxOcoOrderService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        this.credentialStorage = credentialStorage;
        this.spotExecutionService = spotExecutionService;
        this.swapExecutionService = swapExecutionService;
    }

    /// <summary>
    /// Only the exchange id decides support; marketType is ignored.
    /// </summary>
    public bool SupportsOco(string exchangeId, MarketType marketType)
        => exchangeId == StringTable.GetString2();

    public async Task<OcoOrderResult> PlaceOco(OcoOrderRequest request, CancellationToken cancellationToken = default)
    {
        this.Logger.LogInformation("开始下达 OCO: {Symbol}, {Side}, {Quantity}, SL={Sl}, TP={Tp}", request.Instrument.Symbol.Value, request.Side, request.Quantity, request.StopTriggerPrice, request.TakeProfitPrice);

        var credentials = await this.credentialStorage.Get(StringTable.GetString2());
        // Missing or invalid credentials stop the call before any network request.
        if (credentials == null || !credentials.IsValid)
        {
            return OcoOrderResult.Failed("未配置 API 凭证");
        }

        // Every exception, including cancellation through the token, ends as a Failed result
        // instead of leaving the method.
        try
        {
            var timeService = request.Instrument.MarketType == MarketType.Swap
                ? this.swapExecutionService
                : this.spotExecutionService;

            // A null mode from the execution service is reported as a failure rather than sent in
            // the request.
            var tdMode = await GetTdModeAsync(timeService, credentials, cancellationToken);
            if (tdMode == null)
            {
                return OcoOrderResult.Failed("获取交易模式失败");
            }

            decimal orderQuantity = request.Quantity;
            // Swap quantities arrive in base units and are divided into contracts, e.g. 0.05 with
            // ContractSize 0.01 gives 5 contracts.
            if (request.Instrument.MarketType == MarketType.Swap && request.Instrument.ContractSize != 1)
            {
                orderQuantity = request.Quantity / request.Instrument.ContractSize;
            }

            // Truncation never rounds up, so the order is never larger than requested.
            orderQuantity = TruncateDecimal(orderQuantity, request.Instrument.QuantityPrecision);

            // With ContractSize 0.01 and precision 0, a quantity of 0.005 becomes 0.5 and then 0,
            // so it is rejected here instead of being sent as zero.
            if (request.Instrument.MarketType == MarketType.Swap && orderQuantity <= 0)
            {
                var error = $"合约数量 {request.Quantity} {request.Instrument.BaseAsset} 不足以构成一个合约(最小量 {request.Instrument.ContractSize} {request.Instrument.BaseAsset})";
                this.Logger.LogWarning("{Error}", error);
                return OcoOrderResult.Failed(error);
            }

            var sizeStr = FormatDecimal(orderQuantity);
            var algoClOrdId = GenerateAlgoClOrdId();
            var ordReq = new AlgoOrderRequest
            {
                InstId = request.Instrument.Symbol.Value,
                TdMode = tdMode,
                Side = request.Side == OrderSide.Buy ? "buy" : "sell",
                OrdType = "oco",
                Sz = sizeStr,
                TpTriggerPx = FormatDecimal(request.TakeProfitPrice),
                TpOrdPx = "-1",
                SlTriggerPx = FormatDecimal(request.StopTriggerPrice),
                SlOrdPx = "-1",
                ReduceOnly = request.Instrument.MarketType == MarketType.Swap ? (true as bool?) : null,
                PosSide = request.Instrument.MarketType == MarketType.Swap ? (request.Side == OrderSide.Buy ? "short" : "long") : null,
                AlgoClOrdId = algoClOrdId
            };

            this.Logger.LogInformation("OKX OCO 请求体: InstId={InstId}, Side={Side}, Sz={Sz}, TP={Tp}, SL={Sl}, TdMode={TdMode}", ordReq.InstId, ordReq.Side, ordReq.Sz, ordReq.TpTriggerPx, ordReq.SlTriggerPx, ordReq.TdMode);

            var response = await this.PostSigned<AlgoOrderRequest, AlgoPlaceResponse>(
                "api/v5/trade/order-algo",
                ordReq,
                credentials,
                cancellationToken);

            return MapResponse(response, algoClOrdId);
        }
        catch (Exception ex)
        {
            this.Logger.LogError(ex, "OKX OCO 发送失败");
            return OcoOrderResult.Failed($"发送 OCO 失败: {ex.Message}");
        }
    }

    private OcoOrderResult MapResponse(AlgoPlaceResponse response, string fallbackAlgoClOrdId)
    {
        var item = response.Data?.FirstOrDefault();

        // A failed top-level code takes priority; the per-item message is preferred, then the
        // top-level message, and the code falls back in the same order.
        if (response.Code != StringTable.GetString19())
        {
            var errorMsg = string.IsNullOrEmpty(item?.SMsg) ? (response.Msg ?? "未知错误") : item.SMsg;
            var errorCode = item?.SCode ?? response.Code ?? StringTable.GetString19();
            this.Logger.LogWarning("OKX OCO 失败: Code={Code}, Msg={Msg}, SCode={SCode}, SMsg={SMsg}", response.Code, response.Msg, item?.SCode, item?.SMsg);
            // If the code is not an integer, numCode stays 0.
            int.TryParse(errorCode, out var numCode);
            return OcoOrderResult.Failed(errorMsg, numCode);
        }

        if (item == null)
        {
            return OcoOrderResult.Failed("下达 OCO 失败: 响应数据为空");
        }

        // Even with a successful top-level code, the first item's own code must also match the
        // success value.
        if (item.SCode != StringTable.GetString19())
        {
            var sMsg = item.SMsg ?? $"OKX OCO 失败，SCode={item.SCode}";
            int.TryParse(item.SCode, out var numCode);
            return OcoOrderResult.Failed(sMsg, numCode);
        }

        var orderListId = ParseOrderId(item.AlgoId);
        // If the reply omits the client id, the one generated before sending is used.
        var algoClOrdId = item.AlgoClOrdId ?? fallbackAlgoClOrdId;

        this.Logger.LogInformation("OCO 成功: AlgoId={AlgoId}, AlgoClOrdId={AlgoClOrdId}", item.AlgoId, algoClOrdId);
        // The same parsed algo id fills three positions and the client id fills two.
        return OcoOrderResult.Succeeded(orderListId, orderListId, algoClOrdId, orderListId, algoClOrdId);
    }

    public async Task<OrderCancelResult> CancelOcoList(string symbol, long orderListId, string exchangeId, MarketType marketType, CancellationToken cancellationToken = default)
    {
        if (exchangeId != StringTable.GetString2())
        {
            return OrderCancelResult.Failed($"不支持的交易所: {exchangeId}");
        }

        this.Logger.LogInformation("开始撤单 OCO: Symbol={Symbol}, OrderListId={OrderListId}", symbol, orderListId);

        var credentials = await this.credentialStorage.Get(StringTable.GetString2());
        if (credentials == null || !credentials.IsValid)
        {
            return OrderCancelResult.Failed("未配置 API 凭证");
        }

        var timeService = marketType == MarketType.Swap ? this.swapExecutionService : this.spotExecutionService;
        return await timeService.CancelAlgoOrderAsync(symbol, orderListId, credentials, cancellationToken);
    }

    /// <summary>获取交易模式</summary>
    private static async Task<string> GetTdModeAsync(OkxOrderExecutionService timeService, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        return await timeService.ResolveAccountModeAsync(credentials, cancellationToken);
    }

    /// <summary>
    /// Cuts toward zero at the given number of decimals, e.g. 1.239 with 2 gives 123.9, then 123,
    /// then 1.23; zero or negative decimals keep only the integer part.
    /// </summary>
    private static decimal TruncateDecimal(decimal value, int decimals)
    {
        if (decimals <= 0) return Math.Truncate(value);
        var factor = (decimal)Math.Pow(10, decimals);
        return Math.Truncate(value * factor) / factor;
    }

    private static string FormatDecimal(decimal value)
    {
        // Invariant culture always gives a dot separator, and the pattern drops trailing zeros and
        // keeps up to 15 fractional digits, e.g. 1.50 becomes "1.5".
        return value.ToString("0.###############", CultureInfo.InvariantCulture);
    }

    private static string GenerateAlgoClOrdId()
    {
        // The "N" format gives 32 hex characters with no hyphens.
        return Guid.NewGuid().ToString("N");
    }

    private static long ParseOrderId(string? orderId)
    {
        // A null, empty or non-numeric id maps to 0, which a successful result can still carry.
        if (string.IsNullOrEmpty(orderId)) return 0;
        if (long.TryParse(orderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            return id;
        return 0;
    }
}
