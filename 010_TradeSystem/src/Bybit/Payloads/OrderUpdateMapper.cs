/*
 * Turns one deserialized order item into a BybitOrderUpdate, or into null when the item or its
 * symbol is missing. Status and order type are resolved by comparing the raw strings with
 * StringTable entries. The order type is tried first from the order link id prefix, then from the
 * stop order type, and last from the plain order type. Prices and quantities go through a lenient
 * parser that gives 0 for blank or unparsable text, so zero also stands for "absent" when the code
 * picks trigger over order price and average over entry price.
 */
using System.Globalization;
using App.Text;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bybit.Common.UserData;

namespace Bybit.Payloads;

internal static class OrderUpdateMapper
{
    public static BybitOrderUpdate? ToOrderUpdate(OrderItem? dto)
    {
        if (dto == null || string.IsNullOrEmpty(dto.Symbol))
        {
            return null;
        }

        OrderStatus status = MapOrderStatus(dto.OrderStatus);
        OrderType orderType = MapOrderType(dto);
        // Only an exact, case-sensitive match with the StringTable entry gives Buy; every other
        // value, null included, gives Sell.
        OrderSide side = dto.Side == StringTable.GetString192() ? OrderSide.Buy : OrderSide.Sell;

        decimal orderPrice = ParseDecimal(dto.Price);
        decimal triggerPrice = ParseDecimal(dto.TriggerPrice);
        // A trigger price above zero wins: trigger 25000 and price 24900 give an entry of 25000,
        // while trigger 0 falls back to 24900.
        decimal entryPrice = triggerPrice > 0 ? triggerPrice : orderPrice;

        decimal orderQty = ParseDecimal(dto.Qty);
        decimal cumExecQty = ParseDecimal(dto.CumExecQty);
        decimal avgPrice = ParseDecimal(dto.AvgPrice);
        decimal executedPrice = avgPrice > 0 ? avgPrice : entryPrice;
        // Executed quantity is reported only once the order is fully filled; partial fills still
        // carry their amount in cumExecQty.
        decimal executedQty = status == OrderStatus.Filled ? cumExecQty : 0;

        long orderId = ParseOrderId(dto.OrderId);
        long triggerTime = ParseTimestamp(dto.UpdatedTime);
        long orderCreateTime = ParseTimestamp(dto.CreatedTime);

        // Fee and fee currency are read only for Filled or Canceled statuses; for any other status
        // they are 0 and null.
        bool isFilled = status == OrderStatus.Filled || status == OrderStatus.Canceled;
        decimal executedFee = isFilled ? ParseDecimal(dto.CumExecFee) : 0;
        string? feeCurrency = isFilled && !string.IsNullOrEmpty(dto.FeeCurrency) ? dto.FeeCurrency : null;

        return new BybitOrderUpdate(
            triggerTime,
            triggerTime,
            dto.Symbol,
            dto.OrderLinkId ?? string.Empty,
            side,
            orderType,
            orderQty,
            entryPrice,
            triggerPrice,
            status,
            orderId,
            cumExecQty,
            executedQty,
            executedPrice,
            orderCreateTime,
            executedFee,
            feeCurrency);
    }

    private static OrderStatus MapOrderStatus(string? status)
    {
        if (status == StringTable.GetString193())
        {
            return OrderStatus.New;
        }

        if (status == StringTable.GetString194())
        {
            return OrderStatus.PartiallyFilled;
        }

        if (status == StringTable.GetString195())
        {
            return OrderStatus.Filled;
        }

        if (status == StringTable.GetString196()
            || status == StringTable.GetString197()
            || status == StringTable.GetString198())
        {
            return OrderStatus.Canceled;
        }

        if (status == StringTable.GetString199())
        {
            return OrderStatus.Rejected;
        }

        // Any status that matches no entry, null included, is treated as New.
        return OrderStatus.New;
    }

    private static OrderType MapOrderType(OrderItem dto)
    {
        // The order link id takes precedence, so a prefix match there overrides whatever the stop
        // order type or the order type say.
        OrderType? fromLinkId = TryMapDownStreamIdOrderType(dto.OrderLinkId);
        if (fromLinkId != null)
        {
            return fromLinkId.Value;
        }

        OrderType? fromStopOrderType = MapOrderTypeFromBybitStopOrderType(dto.StopOrderType);
        if (fromStopOrderType != null)
        {
            return fromStopOrderType.Value;
        }

        return MapOrderTypeFromOrderType(dto.OrderType);
    }

    private static OrderType MapOrderTypeFromOrderType(string? orderType)
    {
        if (orderType == StringTable.GetString200())
        {
            return OrderType.Market;
        }

        if (orderType == StringTable.GetString201())
        {
            return OrderType.Limit;
        }

        if (orderType == StringTable.GetString202())
        {
            return OrderType.TakeProfit;
        }

        if (orderType == StringTable.GetString203())
        {
            return OrderType.StopLoss;
        }

        if (orderType == StringTable.GetString204())
        {
            return OrderType.TakeProfit;
        }

        // Order types that match nothing, or are null, default to Market.
        return OrderType.Market;
    }

    private static OrderType? TryMapDownStreamIdOrderType(string? orderLinkId)
    {
        if (string.IsNullOrEmpty(orderLinkId))
        {
            return null;
        }

        // These prefix checks are ordinal and case-sensitive; a link id matching neither prefix
        // yields null, so the caller moves on to the next source.
        if (orderLinkId.StartsWith(StringTable.GetString205(), StringComparison.Ordinal))
        {
            return OrderType.TakeProfit;
        }

        if (orderLinkId.StartsWith(StringTable.GetString206(), StringComparison.Ordinal))
        {
            return OrderType.StopLoss;
        }

        return null;
    }

    private static OrderType? MapOrderTypeFromBybitStopOrderType(string? stopOrderType)
    {
        if (string.IsNullOrEmpty(stopOrderType))
        {
            return null;
        }

        if (stopOrderType == StringTable.GetString202())
        {
            return OrderType.TakeProfit;
        }

        if (stopOrderType == StringTable.GetString203())
        {
            return OrderType.StopLoss;
        }

        if (stopOrderType == StringTable.GetString207())
        {
            return OrderType.TakeProfit;
        }

        if (stopOrderType == StringTable.GetString208())
        {
            return OrderType.TakeProfit;
        }

        if (stopOrderType == StringTable.GetString209())
        {
            return OrderType.StopLoss;
        }

        // Null signals no match and lets MapOrderType fall back to the plain order type.
        return null;
    }

    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        // NumberStyles.Float accepts signs, a decimal point and exponents but not thousands
        // separators, so "1,000" fails to parse and yields 0.
        return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal result) ? result : 0;
    }

    private static long ParseOrderId(string? orderId)
    {
        // Delegates to SymbolIdHasher.ParseSymbolId; the long returned is whatever that helper
        // produces.
        return SymbolIdHasher.ParseSymbolId(orderId);
    }

    private static long ParseTimestamp(string? timestamp)
    {
        // A missing timestamp is replaced by the current UTC time in Unix milliseconds.
        if (string.IsNullOrWhiteSpace(timestamp))
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        return long.TryParse(timestamp, out long result) ? result : 0;
    }
}
