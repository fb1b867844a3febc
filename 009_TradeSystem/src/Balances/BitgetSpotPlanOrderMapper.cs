/*
 * Turns one spot plan order push item into a BitgetSpotExecutionReport, or null when it lacks a
 * symbol or a numeric order id. Side, type, status, quantity, price and times are mapped from the
 * item, while every fill, quote, trade and commission field is set to zero, false or null.
 */
using System.Globalization;
using App.Strings;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Spot.UserData;
using TradeSystem.Services.Bitget.Spot.UserData.Dto;

namespace Balances;

internal static class BitgetSpotPlanOrderMapper
{
    public static BitgetSpotExecutionReport? MapPlanOrderReport(BitgetSpotPlanOrderWsItem order)
    {
        if (string.IsNullOrEmpty(order.InstId) || string.IsNullOrEmpty(order.OrderId))
        {
            return null;
        }

        // A non-integer or overflowing order id drops the report.
        if (!long.TryParse(order.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId))
        {
            return null;
        }

        // Null or unrecognised sides default to Buy.
        var side = order.Side switch
        {
            var value when value == StringCache.GetText21() => OrderSide.Buy,
            var value when value == StringCache.GetText22() => OrderSide.Sell,
            _ => OrderSide.Buy
        };
        // Only the single recognised type value gives Limit; anything else, including null, gives
        // Market.
        var orderType = order.OrderType switch
        {
            var value when value == StringCache.GetText24() => OrderType.Limit,
            _ => OrderType.Market
        };
        // Several terminal statuses all collapse to Canceled; unknown ones are reported as
        // New.
        var (orderStatus, executionType) = order.Status switch
        {
            var value when value == StringCache.GetText25() => (OrderStatus.New, ExecutionType.New),
            var value when value == StringCache.GetText30() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var value when value == StringCache.GetText29() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var value when value == StringCache.GetText33() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var value when value == StringCache.GetText35() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var value when value == StringCache.GetText36() => (OrderStatus.Canceled, ExecutionType.Canceled),
            _ => (OrderStatus.New, ExecutionType.New)
        };
        var quantity = ParseDecimal(order.Size);
        var executePrice = ParseDecimal(order.ExecutePrice);
        var triggerPrice = ParseDecimal(order.TriggerPrice);
        // The execute price is used when positive, else the trigger price, and the result becomes
        // the report's price.
        var effectiveOrderPrice = executePrice > 0m ? executePrice : triggerPrice;
        // Buy sizes are treated as quote amounts and divided by that price: size 100 with execute
        // price 0 and trigger 25 gives 4; a sell, or a buy with no positive price, keeps the size
        // as is.
        var orderQuantity = side == OrderSide.Buy && effectiveOrderPrice > 0m
            ? quantity / effectiveOrderPrice
            : quantity;
        // Missing or unparsable times give 0; the update time feeds both the event and the
        // transaction time.
        var ctime = ParseLong(order.CTime);
        var utime = ParseLong(order.UTime);

        return new BitgetSpotExecutionReport(
            eventTime: utime,
            transactionTime: utime,
            orderCreationTime: ctime,
            symbol: order.InstId,
            clientOrderId: order.ClientOid ?? string.Empty,
            side: side,
            orderType: orderType,
            originalQuantity: orderQuantity,
            price: effectiveOrderPrice,
            orderStatus: orderStatus,
            executionType: executionType,
            orderId: orderId,
            cumulativeFilledQuantity: 0m,
            lastExecutedQuantity: 0m,
            lastExecutedPrice: 0m,
            cumulativeQuoteQuantity: 0m,
            lastQuoteQuantity: 0m,
            quoteOrderQuantity: 0m,
            tradeId: 0,
            isMaker: false,
            commissionAmount: 0m,
            commissionAsset: null);
    }

    /// <summary>
    /// Null, empty, unparsable or out-of-range text becomes 0, so a missing price leaves the
    /// quantity undivided.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0m;
        }

        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// Non-integer or out-of-range text yields 0.
    /// </summary>
    private static long ParseLong(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0;
        }

        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }
}
