/*
 * Places a stop-loss order whose trigger price is also its order price, using the same
 * provisional-record pattern as limit orders. It validates quantity and trigger price, writes an
 * ActiveOrder of kind PendingStop under a new pending client id and a negative temporary id,
 * builds a StopLoss intent with that client id and publishes it. If the builder reports missing
 * fields or fails to build, the provisional record is removed before the method returns false.
 */
using Microsoft.Extensions.Logging;
using System.Threading;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// 发送条件单用例
/// 统一的条件单下单流程入口，支持止损、止盈、止损限价等条件单类型
/// </summary>
public sealed class PlacePendingOrderUseCase
{
    private readonly ITradingIntentService _tradingIntentService;
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly ILogger<PlacePendingOrderUseCase> _logger;
    // 使用 -1, -2... 作为负数序列，与 pending 订单形成统一命名空间，避免碰撞
    private static long _nextTempOrderId = 0;

    public PlacePendingOrderUseCase(
        ITradingIntentService tradingIntentService,
        IActiveOrderStore activeOrderStore,
        ILogger<PlacePendingOrderUseCase> logger)
    {
        _tradingIntentService = tradingIntentService;
        _activeOrderStore = activeOrderStore;
        _logger = logger;
    }

    /// <summary>
    /// 发送止损单（条件单）
    /// </summary>
    public bool PlaceStopOrder(
        Instrument instrument,
        OrderSide side,
        decimal triggerPrice,
        decimal quantityInLots,
        string? sourceWindowId = null,
        decimal? bestBidPrice = null,
        decimal? bestAskPrice = null,
        decimal? intendedQuoteAmount = null)
    {
        // This input log runs before validation, so rejected calls are still recorded with all
        // their arguments.
        _logger.LogInformation(
            "ClosePosition path input. Side={Side} Symbol={Symbol} MarketType={MarketType} TriggerPrice={TriggerPrice} Quantity={Quantity} BestBid={BestBidPrice} BestAsk={BestAskPrice} IntendedQuote={IntendedQuote} SourceWindowId={SourceWindowId}",
            side, instrument.Symbol.Value, instrument.MarketType, triggerPrice, quantityInLots, bestBidPrice, bestAskPrice, intendedQuoteAmount, sourceWindowId);

        // Both checks run before any id is generated, so rejected input leaves the store
        // untouched.
        if (quantityInLots <= 0)
        {
            _logger.LogWarning("PlaceStopOrder：invalid quantity {Quantity}, skip. Symbol={Symbol}", quantityInLots, instrument.Symbol.Value);
            return false;
        }

        if (triggerPrice <= 0)
        {
            _logger.LogWarning("PlaceStopOrder：invalid trigger price {Price}, skip. Symbol={Symbol}", triggerPrice, instrument.Symbol.Value);
            return false;
        }

        // 1. 先生成稳定的 ClientOrderId 和临时 OrderId
        var pendingClientOrderId = $"pending_{Guid.NewGuid().ToString("N").Substring(0, 16)}";
        // Atomic decrement on a static counter owned by this class, giving -1, -2 and so on across
        // all its instances.
        var tempOrderId = Interlocked.Decrement(ref _nextTempOrderId);

        // 2. 立即写入 ActiveOrderStore（pending 状态）
        var activeOrder = new ActiveOrder(
            orderId: tempOrderId,
            clientOrderId: pendingClientOrderId,
            symbol: instrument.Symbol.Value,
            exchangeId: instrument.ExchangeId,
            marketType: instrument.MarketType,
            price: triggerPrice,
            originalQuantity: quantityInLots,
            remainingQuantity: quantityInLots,
            side: side,
            status: OrderStatus.New,
            sourceWindowId: sourceWindowId,
            createdAt: DateTimeOffset.UtcNow,
            intendedQuoteAmount: intendedQuoteAmount,
            kind: ActiveOrderKind.PendingStop);

        // The stored price is the trigger price, because this order has no separate limit price;
        // the kind PendingStop sets it apart from regular limit entries.
        _activeOrderStore.AddOrUpdate(activeOrder);

        // TriggerPrice and Price are logged with the same value because the builder below gets
        // triggerPrice as both price and stop price, with source Manual and GTC fixed and no
        // reduce-only flag set.
        _logger.LogInformation(
            "PlaceStopOrder: Pending ActiveOrder record written. Side={Side} TriggerPrice={TriggerPrice} Price={Price} Quantity={Quantity} ClientOrderId={ClientOrderId}",
            side, triggerPrice, triggerPrice, quantityInLots, pendingClientOrderId);

        // 3. 统一调用 OrderIntentBuilder 构建 intent
        var intentBuilder = new OrderIntentBuilder()
            .WithInstrument(instrument)
            .WithSide(side)
            .WithType(OrderType.StopLoss)
            .WithPrice(triggerPrice)
            .WithQuantity(quantityInLots)
            .WithStopPrice(triggerPrice)
            .WithTimeInForce(TimeInForce.GTC)
            .WithSource(OrderIntentSource.Manual)
            .WithBestPrices(bestBidPrice, bestAskPrice)
            .WithIntendedQuoteAmount(intendedQuoteAmount)
            .WithPendingClientOrderId(pendingClientOrderId);

        if (sourceWindowId != null)
        {
            intentBuilder.WithSourceWindowId(sourceWindowId);
        }

        // IsValid is checked first so the missing fields can be logged; TryBuild can still return
        // null afterwards, and both failure paths remove the provisional record by client id and
        // symbol.
        if (!intentBuilder.IsValid())
        {
            var missing = intentBuilder.GetMissingFields();
            _activeOrderStore.RemoveByClientOrderId(pendingClientOrderId, instrument.Symbol.Value);
            _logger.LogWarning("PlaceStopOrder：intentBuilder invalid. Symbol={Symbol} missing={Missing}", instrument.Symbol.Value, string.Join(",", missing));
            return false;
        }

        var intent = intentBuilder.TryBuild();
        if (intent == null)
        {
            _activeOrderStore.RemoveByClientOrderId(pendingClientOrderId, instrument.Symbol.Value);
            _logger.LogWarning("PlaceStopOrder：failed to build intent despite validation passed. Symbol={Symbol}", instrument.Symbol.Value);
            return false;
        }

        _logger.LogInformation(
            "PlaceStopOrder：submitted. Exchange={Exchange} MarketType={MarketType} Side={Side} TriggerPrice={TriggerPrice} Quantity={Quantity} Symbol={Symbol} BestBid={BestBidPrice} BestAsk={BestAskPrice} SourceWindowId={SourceWindowId}",
            instrument.ExchangeId, instrument.MarketType, side, triggerPrice, quantityInLots, instrument.Symbol.Value, bestBidPrice, bestAskPrice, sourceWindowId ?? "N/A");

        // The method returns right after publishing; true means the intent was handed on, not that
        // the stop order was accepted.
        _tradingIntentService.PublishIntent(intent.Value);

        _logger.LogInformation(
            "PlaceStopOrder：completed, intent submitted. Symbol={Symbol}",
            instrument.Symbol.Value);

        return true;
    }
}
