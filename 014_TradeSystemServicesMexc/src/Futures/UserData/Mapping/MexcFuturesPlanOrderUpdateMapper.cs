/*
 * Turns a MEXC futures plan (trigger) order push into the same order-update model used for regular
 * orders, so each trigger order appears as a stop-loss or take-profit entry. Volume is scaled by
 * the contract size from the metadata cache, and the trigger price fills the stop-price position.
 * Fill quantities, last price and commission are fixed at zero, and commission asset and realized
 * PnL at null. An unrecognised order type becomes TakeProfit and an unrecognised state becomes
 * New.
 */
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Futures.UserData.Dto;

namespace TradeSystem.Services.Mexc.Futures.UserData.Mapping;

public static class MexcFuturesPlanOrderUpdateMapper
{
    public static MexcFuturesOrderUpdate? Map(
        MexcFuturesPlanOrderUpdateDto dto,
        MexcFuturesContractMetadataCache metadataCache)
    {
        // Unlike the regular order mapper, an empty symbol is rejected as well as a null one.
        if (string.IsNullOrEmpty(dto.Symbol))
            return null;

        var meta = metadataCache.GetOrDefault(dto.Symbol);
        var contractSize = meta.ContractSize;

        // Volume is in contracts; for example, 20 contracts at a contract size of 0.1 give 2 in
        // base units.
        var baseQty = dto.Volume * contractSize;
        var side = MapSide(dto.Side);
        var orderType = MapOrderType(dto.OrderType);
        var status = MapStatus(dto.State);
        // For example, UpdateTime 0 with CreateTime 1000 gives 1000 for both event and transaction
        // time.
        var ts = dto.UpdateTime > 0 ? dto.UpdateTime : dto.CreateTime;

        // The plan order's own Id becomes the order id, and the client order id is always empty.
        return new MexcFuturesOrderUpdate(
            eventTime:                ts,
            transactionTime:          ts,
            symbol:                   dto.Symbol,
            clientOrderId:            string.Empty,
            side:                     side,
            orderType:                orderType,
            originalQuantity:         baseQty,
            price:                    dto.Price,
            orderStatus:              status,
            orderId:                  MexcIdConverter.ParseOrderId(dto.Id),
            cumulativeFilledQuantity: 0m,
            lastExecutedQuantity:     0m,
            lastExecutedPrice:        0m,
            orderCreationTime:        dto.CreateTime,
            commissionAmount:         0m,
            commissionAsset:          null,
                                      dto.TriggerPrice,
            realizedPnl:              null);
    }

    /// <summary>
    /// Side codes are read the same way as for regular orders: 1 or 2 Buy, 3 or 4 Sell, anything
    /// else Buy.
    /// </summary>
    private static OrderSide MapSide(int side) => side switch
    {
        1 or 2 => OrderSide.Buy,
        3 or 4 => OrderSide.Sell,
        _      => OrderSide.Buy
    };

    /// <summary>
    /// Maps plan order type. 1-4 conditional types → StopLoss. 5 (profit/loss) → TakeProfit.
    /// </summary>
    private static OrderType MapOrderType(int orderType) => orderType switch
    {
        1 or 2 or 3 or 4 => OrderType.StopLoss,
        5                 => OrderType.TakeProfit,
        _                 => OrderType.TakeProfit
    };

    /// <summary>
    /// MEXC futures plan order state mapping:
    /// 1 = Not Triggered → New
    /// 2 = Invalid → Canceled
    /// 3 = Complete (triggered) → Canceled
    /// 4 = Cancelled → Canceled
    /// 5 = Execution Failed → Rejected
    /// </summary>
    private static OrderStatus MapStatus(int state) => state switch
    {
        1 => OrderStatus.New,
        2 => OrderStatus.Canceled,
        3 => OrderStatus.Canceled,
        4 => OrderStatus.Canceled,
        5 => OrderStatus.Rejected,
        _ => OrderStatus.New
    };
}
