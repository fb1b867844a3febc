/*
 * Bundles six trading use cases behind get-only properties, each assigned once in the constructor.
 * It adds no behavior of its own, so callers reach each operation, such as placing, cancelling or
 * modifying orders, through the matching property.
 */
namespace TradeSystem.UseCases.Trading;

public sealed class TradingUseCases
{
    public PlaceOrderUseCase PlaceOrder { get; }
    public CancelOrderUseCase CancelOrder { get; }
    public ModifyOrderUseCase ModifyOrder { get; }
    public CancelAllLimitOrdersUseCase CancelAllLimitOrders { get; }
    public PlacePendingOrderUseCase PlacePendingOrder { get; }
    public StopTakeUseCase StopTake { get; }

    public TradingUseCases(
        PlaceOrderUseCase placeOrder,
        CancelOrderUseCase cancelOrder,
        ModifyOrderUseCase modifyOrder,
        CancelAllLimitOrdersUseCase cancelAllLimitOrders,
        PlacePendingOrderUseCase placePendingOrder,
        StopTakeUseCase stopTake)
    {
        PlaceOrder = placeOrder;
        CancelOrder = cancelOrder;
        ModifyOrder = modifyOrder;
        CancelAllLimitOrders = cancelAllLimitOrders;
        PlacePendingOrder = placePendingOrder;
        StopTake = stopTake;
    }
}
