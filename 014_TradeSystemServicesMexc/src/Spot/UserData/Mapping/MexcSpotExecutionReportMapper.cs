/*
 * Builds MexcSpotOrderUpdate objects from private order events (Map) and from single deal events
 * (MapFromDeal). Both return null when the order id or symbol is empty. Otherwise they parse the
 * string id to a numeric order id and register the raw id with MexcSpotOrderExecutionService
 * before building the update. Integer codes for side, type and status go through small switch
 * tables with fallbacks, and amount strings parse to 0 when blank or invalid.
 */
using System.Globalization;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Spot.Trading;
using TradeSystem.Services.Mexc.Spot.UserData.Dto;

namespace TradeSystem.Services.Mexc.Spot.UserData.Mapping;

public static class MexcSpotExecutionReportMapper
{
    /// <summary>
    /// Maps a private order event to MexcSpotOrderUpdate.
    /// </summary>
    public static MexcSpotOrderUpdate? Map(MexcSpotPrivateOrderDto dto)
    {
        if (string.IsNullOrEmpty(dto.Id) || string.IsNullOrEmpty(dto.Symbol))
            return null;

        var orderId   = MexcIdConverter.ParseOrderId(dto.Id);

        MexcSpotOrderExecutionService.RegisterOrderId(dto.Id);

        // EventTime 0 and CreateTime 1700000000000 give 1700000000000, which fills both leading
        // timestamp arguments.
        var eventTime = dto.EventTime > 0 ? dto.EventTime : dto.CreateTime;
        var orderStatus = MapOrderStatus(dto.Status);
        // The execution type follows the mapped status, so filled and partially filled orders
        // report New here; only MapFromDeal emits ExecutionType.Trade.
        var execType  = MapExecutionType(orderStatus);

        return new MexcSpotOrderUpdate(
            eventTime, eventTime, dto.Symbol, dto.ClientId ?? "",
            MapOrderSide(dto.TradeType), MapOrderType(dto.OrderType),
            ParseDec(dto.Quantity), ParseDec(dto.Price),
            orderStatus, orderId,
            ParseDec(dto.CumulativeQuantity), 0m, 0m,
            dto.CreateTime, execType,
            ParseDec(dto.CumulativeAmount), 0m, null, -1, false);
    }

    public static MexcSpotOrderUpdate? MapFromDeal(MexcSpotPrivateDealDto dto)
    {
        if (string.IsNullOrEmpty(dto.OrderId) || string.IsNullOrEmpty(dto.Symbol))
            return null;

        var orderId = MexcIdConverter.ParseOrderId(dto.OrderId);

        MexcSpotOrderExecutionService.RegisterOrderId(dto.OrderId);

        // The trade id goes through the same parser as order ids, and a missing trade id gives -1.
        var tradeId = !string.IsNullOrEmpty(dto.TradeId) ? MexcIdConverter.ParseOrderId(dto.TradeId) : -1L;
        var price    = ParseDec(dto.Price);
        var qty      = ParseDec(dto.Quantity);
        var commission = ParseDec(dto.FeeAmount);

        // A deal is always reported as a PartiallyFilled Limit Trade, whatever the order's real
        // type or state. The fill quantity fills the order-quantity slot and the two quantity
        // slots after the order id, and the fill price fills both price slots.
        return new MexcSpotOrderUpdate(
            dto.Time, dto.Time, dto.Symbol, dto.ClientOrderId ?? "",
            MapOrderSide(dto.TradeType), OrderType.Limit,
            qty, price, OrderStatus.PartiallyFilled, orderId,
            qty, qty, price, dto.Time, ExecutionType.Trade,
            ParseDec(dto.Amount), commission, dto.FeeCurrency,
            tradeId, dto.IsMaker);
    }

    private static ExecutionType MapExecutionType(OrderStatus s) => s switch
    {
        OrderStatus.New             => ExecutionType.New,
        OrderStatus.Canceled        => ExecutionType.Canceled,
        OrderStatus.Rejected        => ExecutionType.Rejected,
        OrderStatus.Expired         => ExecutionType.Expired,
        OrderStatus.PartiallyFilled => ExecutionType.New,
        OrderStatus.Filled          => ExecutionType.New,
        _                           => ExecutionType.New
    };
    /// <summary>
    /// Unknown codes fall back to Buy and Limit, so they cannot be told apart from code 1.
    /// </summary>
    private static OrderSide MapOrderSide(int t) => t switch { 1 => OrderSide.Buy, 2 => OrderSide.Sell, _ => OrderSide.Buy };
    private static OrderType MapOrderType(int t) => t switch { 1 => OrderType.Limit, 2 => OrderType.LimitMaker, 5 => OrderType.Market, _ => OrderType.Limit };
    /// <summary>
    /// Codes 4 and 5 both give Canceled, and any unlisted code, such as 0, gives New. No code here
    /// yields Rejected or Expired.
    /// </summary>
    private static OrderStatus MapOrderStatus(int x) => x switch
    {
        1 => OrderStatus.New,
        2 => OrderStatus.Filled,
        3 => OrderStatus.PartiallyFilled,
        4 => OrderStatus.Canceled,
        5 => OrderStatus.Canceled,
        _ => OrderStatus.New
    };
    private static decimal ParseDec(string? s) => string.IsNullOrWhiteSpace(s) ? 0m : decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
