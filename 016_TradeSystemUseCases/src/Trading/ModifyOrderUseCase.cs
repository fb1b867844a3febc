/*
 * Changes the price and quantity of one live order through the exchange service picked by exchange
 * and market type, then mirrors the outcome in the active order store. Execute finds the service,
 * awaits Modify, publishes a latency metric and passes the reply to HandleModifyResult.
 * HandleModifyResult either writes a new store record when the exchange returned a different order
 * id, or updates only the price of the existing record. Every path ends in a ModifyOrderResult
 * value rather than an exception: a missing service, a rejected reply and a thrown error each
 * become a failed result.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Metrics;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// 修改订单用例
/// 用于修改单个订单的价格、数量等参数，通过 IOrderExecutionService 直接调用交易所 API
/// </summary>
public sealed class ModifyOrderUseCase
{
    private readonly IOrderExecutionServiceFactory _serviceFactory;
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly ILatencyMetricsService _latencyMetricsService;
    private readonly ILogger<ModifyOrderUseCase> _logger;

    public ModifyOrderUseCase(
        IOrderExecutionServiceFactory serviceFactory,
        IActiveOrderStore activeOrderStore,
        ILatencyMetricsService latencyMetricsService,
        ILogger<ModifyOrderUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _activeOrderStore = activeOrderStore;
        _latencyMetricsService = latencyMetricsService;
        _logger = logger;
    }

    /// <summary>
    /// 修改订单（支持通过 orderId 或 clientOrderId 匹配）
    /// </summary>
    public async Task<ModifyOrderResult> Execute(
        string exchangeId,
        MarketType marketType,
        string symbol,
        long orderId,
        string clientOrderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        DateTimeOffset requestTimestamp,
        decimal? intendedQuoteAmount = null,
        string? sourceWindowId = null,
        ActiveOrderKind kind = ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "ModifyOrder requested. Exchange={Exchange} MarketType={MarketType} Symbol={Symbol} OrderId={OrderId} ClientOrderId={ClientOrderId} Price={Price} Qty={Quantity} Side={Side} Kind={Kind} IntendedQuote={IntendedQuote} SourceWindow={SourceWindow}",
            exchangeId, marketType, symbol, orderId, clientOrderId, newPrice, quantity, side, kind, intendedQuoteAmount?.ToString() ?? "N/A", sourceWindowId ?? "N/A");

        // 获取交易所服务
        var service = _serviceFactory.GetService(exchangeId, marketType);
        // A null service means there is no execution service for this exchange and market pair;
        // the method returns before any API call, so no latency metric is published.
        if (service == null)
        {
            var msg = $"Exchange service not found: {exchangeId}/{marketType}";
            _logger.LogWarning("ModifyOrder failed: {Message}", msg);
            return ModifyOrderResult.ServiceUnavailable(msg);
        }

        // Exceptions from Modify, metric publishing or the store update are all caught below and
        // turned into a failed result carrying the exception message, so callers must check
        // Success instead of catching.
        try
        {
            // 调用交易所 API 修改订单
            var result = await service.Modify(
                symbol,
                orderId,
                clientOrderId,
                newPrice,
                quantity,
                side,
                kind,
                cancellationToken: cancellationToken);

            // When the reply has no timestamp, the local UTC time is used. Latency runs from the
            // caller's requestTimestamp, so any delay before Execute is counted too; for example,
            // a request at t and a response at t+250 ms give 250 ms.
            var responseTimestamp = result.ResponseTimestamp ?? DateTimeOffset.UtcNow;
            var latency = responseTimestamp - requestTimestamp;

            // 发布延迟指标
            _latencyMetricsService.Publish(new LatencyMetric(
                LatencyActionType.ModifyOrder,
                exchangeId,
                symbol,
                marketType,
                latency,
                result.Success,
                DateTimeOffset.UtcNow));

            // The metric above is published for rejected replies too, tagged with result.Success;
            // store changes happen only inside HandleModifyResult and only on success.
            return HandleModifyResult(result, exchangeId, marketType, symbol, orderId, newPrice, quantity, side, intendedQuoteAmount, sourceWindowId, kind);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ModifyOrder exception. OrderId={OrderId}", orderId);
            return ModifyOrderResult.Failed($"改单异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns the exchange reply into store updates and a ModifyOrderResult; any store exception
    /// thrown here propagates to the catch in Execute.
    /// </summary>
    private ModifyOrderResult HandleModifyResult(
        OrderModifyResult result,
        string exchangeId,
        MarketType marketType,
        string symbol,
        long orderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        decimal? intendedQuoteAmount,
        string? sourceWindowId,
        ActiveOrderKind kind)
    {
        if (result.Success)
        {
            // A reply without an OrderId counts as an in-place change under the original id. For
            // example, orderId 1001 with a null reply id takes the price-only path, while a reply
            // id of 1002 takes the new-record path.
            var actualOrderId = result.OrderId ?? orderId;
            // A missing client order id becomes an empty string in the new record.
            var actualClientOrderId = result.ClientOrderId ?? string.Empty;

            _logger.LogInformation(
                "ModifyOrder Success. Exchange={Exchange} MarketType={MarketType} Symbol={Symbol} OriginalOrderId={OriginalOrderId} NewOrderId={NewOrderId} Price={Price} OrderIdChanged={OrderIdChanged}",
                exchangeId, marketType, symbol, orderId, actualOrderId, newPrice, actualOrderId != orderId);

            // 更新订单存储
            if (actualOrderId != orderId)
            {
                // OrderId 变化
                var newOrder = new ActiveOrder(
                    orderId: actualOrderId,
                    clientOrderId: actualClientOrderId,
                    symbol: symbol,
                    exchangeId: exchangeId,
                    marketType: marketType,
                    price: newPrice,
                    originalQuantity: quantity,
                    remainingQuantity: quantity,
                    side: side,
                    status: OrderStatus.New,
                    sourceWindowId: sourceWindowId,
                    createdAt: null,
                    intendedQuoteAmount: intendedQuoteAmount,
                    kind: kind);
                // remainingQuantity is reset to the full new quantity and createdAt left
                // null, since the reply gives neither a fill state nor a creation time.
                _activeOrderStore.AddOrUpdate(newOrder);
                _logger.LogInformation(
                    "ModifyOrder：OrderId changed due to modify, new active order record written. NewOrderId={NewOrderId} IntendedQuote={IntendedQuote}",
                    actualOrderId, intendedQuoteAmount);
            }
            else
            {
                // OrderId 不变，只更新 Price
                _activeOrderStore.UpdatePrice(actualOrderId, symbol, newPrice);
            }

            // Returns the id the order now has, which may differ from the one passed in, so
            // callers tracking the order should switch to OrderId.
            return ModifyOrderResult.Successful(actualOrderId, newPrice);
        }
        else
        {
            // A null error text is replaced with a generic message so Failed always gets one; the
            // exchange error code, if any, is passed through unchanged.
            var errorMessage = result.ErrorMessage ?? "修改订单失败";
            _logger.LogWarning(
                "ModifyOrder Failed. Exchange={Exchange} MarketType={MarketType} Symbol={Symbol} OrderId={OrderId} Error={Error} ErrorCode={ErrorCode}",
                exchangeId, marketType, symbol, orderId, errorMessage, result.ErrorCode);

            return ModifyOrderResult.Failed(errorMessage, result.ErrorCode);
        }
    }
}

/// <summary>
/// 修改订单结果
/// </summary>
public readonly struct ModifyOrderResult
{
    /// <summary>
    /// Success is true only through Successful, which fills OrderId and NewPrice; both failure
    /// factories leave those null and set ErrorMessage.
    /// </summary>
    public bool Success { get; }
    public long? OrderId { get; }
    public decimal? NewPrice { get; }
    public string? ErrorMessage { get; }
    public int? ErrorCode { get; }

    private ModifyOrderResult(bool success, long? orderId, decimal? newPrice, string? errorMessage, int? errorCode)
    {
        Success = success;
        OrderId = orderId;
        NewPrice = newPrice;
        ErrorMessage = errorMessage;
        ErrorCode = errorCode;
    }

    public static ModifyOrderResult Successful(long orderId, decimal newPrice)
        => new(true, orderId, newPrice, null, null);

    public static ModifyOrderResult Failed(string errorMessage, int? errorCode = null)
        => new(false, null, null, errorMessage, errorCode);

    /// <summary>
    /// Builds the same shape as Failed with no error code; only the message separates a missing
    /// service from other failures.
    /// </summary>
    public static ModifyOrderResult ServiceUnavailable(string message)
        => new(false, null, null, message, null);
}
