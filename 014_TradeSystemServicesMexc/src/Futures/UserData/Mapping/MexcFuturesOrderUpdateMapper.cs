/*
 * Translates a MEXC futures order push into the shared order-update model. Contract volumes become
 * base quantities through the contract size looked up in the metadata cache, and numeric side,
 * type and state codes go through three switch helpers. Taker and maker fees are folded into one
 * commission, and profit becomes the realized PnL. An update without a symbol yields null instead
 * of an update.
 */
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Futures.UserData.Dto;

namespace TradeSystem.Services.Mexc.Futures.UserData.Mapping;

public static class MexcFuturesOrderUpdateMapper
{
    public static MexcFuturesOrderUpdate? Map(
        MexcFuturesOrderUpdateDto dto,
        MexcFuturesContractMetadataCache metadataCache)
    {
        var symbol = dto.Symbol;
        if (symbol is null)
            return null;

        var meta = metadataCache.GetOrDefault(symbol);
        // Scales every volume below; for example, 5 contracts at a contract size of 0.01 give a
        // base quantity of 0.05.
        var contractSize = meta.ContractSize;

        var baseQty = dto.Volume * contractSize;
        // Filled volume is reported as both cumulative and last executed quantity, with
        // DealAvgPrice as the last price.
        var executedQty = dto.DealVolume * contractSize;

        var side = MapSide(dto.Side);
        var orderType = MapOrderType(dto.OrderType);
        var status = MapStatus(dto.State);

        // For example, a taker fee of 0.02 and a maker fee of 0.01 give a commission of 0.03,
        // reported in FeeCurrency.
        var totalFee = dto.TakerFee + dto.MakerFee;
        // A profit of exactly zero becomes null, so the update then carries no realized PnL rather
        // than a zero one.
        var realizedPnl = (dto.Profit != 0m) ? (decimal?)dto.Profit : null;

        if (status == OrderStatus.PartiallyFilled && dto.DealVolume >= dto.Volume)
            status = OrderStatus.Filled;

        // Both timestamps come from UpdateTime, a missing ExternalOid becomes an empty client
        // order id, and the stop price is fixed at 0.
        return new MexcFuturesOrderUpdate(
            eventTime:                dto.UpdateTime,
            transactionTime:          dto.UpdateTime,
            symbol:                   symbol,
            clientOrderId:            dto.ExternalOid ?? string.Empty,
            side:                     side,
            orderType:                orderType,
            originalQuantity:         baseQty,
            price:                    dto.Price,
            orderStatus:              status,
            orderId:                  MexcIdConverter.ParseOrderId(dto.OrderId),
            cumulativeFilledQuantity: executedQty,
            lastExecutedQuantity:     executedQty,
            lastExecutedPrice:        dto.DealAvgPrice,
            orderCreationTime:        dto.CreateTime,
            commissionAmount:         totalFee,
            commissionAsset:          dto.FeeCurrency,
            stopPrice:                0m,
            realizedPnl:              realizedPnl);
    }

    /// <summary>
    /// Codes 1 and 2 map to Buy and 3 and 4 to Sell; any other code defaults to Buy.
    /// </summary>
    private static OrderSide MapSide(int side) => side switch
    {
        1 => OrderSide.Buy,
        2 => OrderSide.Buy,
        3 => OrderSide.Sell,
        4 => OrderSide.Sell,
        _ => OrderSide.Buy
    };

    /// <summary>
    /// Maps MEXC futures orderType code to common model.
    /// Futures codes: 1 = Limit, 2 = PostOnly, 3 = FOK, 4 = IOC, 5 = Market.
    /// </summary>
    private static OrderType MapOrderType(int orderType) => orderType switch
    {
        1 => OrderType.Limit,
        2 => OrderType.Limit,
        3 => OrderType.Limit,
        4 => OrderType.Limit,
        5 => OrderType.Market,
        _ => OrderType.Limit
    };

    /// <summary>
    /// MEXC contract order states: 1 uninformed, 2 uncompleted, 3 completed, 4 cancelled,
    /// 5 invalid. Codes 1 and 2 both map to New, and any unrecognised state also becomes New.
    /// </summary>
    private static OrderStatus MapStatus(int state) => state switch
    {
        1 => OrderStatus.New,
        2 => OrderStatus.New,
        3 => OrderStatus.Filled,
        4 => OrderStatus.Canceled,
        5 => OrderStatus.Rejected,
        _ => OrderStatus.New
    };
}
