/*
 * Turns one spot order push item into a BitgetSpotExecutionReport, or null when it lacks a symbol
 * or a numeric order id. Side, type and status come from comparing the raw strings with values
 * returned by StringCache, with defaults when none match. Numbers parse leniently to zero, then
 * buys and sells derive base quantity and quote notional differently, since a buy's size is
 * treated as a quote amount.
 */
using System.Globalization;
using App.Strings;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Spot.UserData;
using TradeSystem.Services.Bitget.Spot.UserData.Dto;

namespace Balances;

internal static class BitgetSpotOrderMapper
{
    public static BitgetSpotExecutionReport? MapOrderReport(BitgetSpotOrderWsItem order)
    {
        if (string.IsNullOrEmpty(order.InstId) || string.IsNullOrEmpty(order.OrderId))
        {
            return null;
        }

        // An order id that is not a plain integer, or that overflows long, also drops the whole
        // report.
        if (!long.TryParse(order.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId))
        {
            return null;
        }

        // A null or unrecognised side falls back to Buy, which also sends the item down the buy
        // quantity path below.
        var side = order.Side switch
        {
            var value when value == StringCache.GetText21() => OrderSide.Buy,
            var value when value == StringCache.GetText22() => OrderSide.Sell,
            _ => OrderSide.Buy
        };
        // Only the first recognised type consults the force value through ToOrderType; every other
        // value, including null, gives Market.
        var orderType = order.OrderType switch
        {
            var value when value == StringCache.GetText23() => ToOrderType(order.Force),
            var value when value == StringCache.GetText24() => OrderType.Market,
            _ => OrderType.Market
        };
        // Unrecognised statuses are reported as New rather than rejected.
        var (orderStatus, executionType) = order.Status switch
        {
            var value when value == StringCache.GetText25() => (OrderStatus.New, ExecutionType.New),
            var value when value == StringCache.GetText26() => (OrderStatus.New, ExecutionType.New),
            var value when value == StringCache.GetText27() => (OrderStatus.PartiallyFilled, ExecutionType.Trade),
            var value when value == StringCache.GetText28() => (OrderStatus.Filled, ExecutionType.Trade),
            var value when value == StringCache.GetText89() => (OrderStatus.Filled, ExecutionType.Trade),
            var value when value == StringCache.GetText30() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var value when value == StringCache.GetText29() => (OrderStatus.Canceled, ExecutionType.Canceled),
            _ => (OrderStatus.New, ExecutionType.New)
        };
        // Missing, empty or unparsable fields all come out as 0, so the branches below test for
        // positive values before dividing.
        var placedQuantity = ParseDecimal(order.Size);
        var limitPrice = ParseDecimal(order.Price);
        var priceAverage = ParseDecimal(order.PriceAvg);
        var filledBase = ParseDecimal(order.AccBaseVolume);
        var lastFilledBase = ParseDecimal(order.BaseVolume);
        var lastPrice = ParseDecimal(order.FillPrice);
        var lastQuantity = ParseDecimal(order.FillTotalAmount);
        var recordedNotional = ParseDecimal(order.Notional);
        decimal orderQuantity;
        decimal orderNotional;

        if (side == OrderSide.Buy)
        {
            // For buys the size is taken as the quote amount spent, so it becomes the notional and
            // the base quantity has to be derived.
            orderNotional = placedQuantity;

            if (orderStatus == OrderStatus.Filled)
            {
                orderQuantity = filledBase;
            }
            else if (orderStatus == OrderStatus.PartiallyFilled && priceAverage > 0m)
            {
                // A partial buy adds the base still affordable with the unspent quote to what has
                // filled: size 100 with 2 filled at average 20 spends 40, leaving 60, and 60 / 20
                // = 3, so the quantity is 5.
                var remainingNotional = placedQuantity - CalculateQuoteAmount(filledBase, priceAverage);
                if (remainingNotional < 0m)
                {
                    remainingNotional = 0m;
                }

                orderQuantity = filledBase + remainingNotional / priceAverage;
            }
            else if (priceAverage > 0m)
            {
                // With no fills, the average price or else the limit price converts the quote size
                // to base; with neither, the quantity is 0.
                orderQuantity = placedQuantity / priceAverage;
            }
            else if (limitPrice > 0m)
            {
                orderQuantity = placedQuantity / limitPrice;
            }
            else
            {
                orderQuantity = 0m;
            }
        }
        else
        {
            // For sells the size is already a base quantity; the notional prefers the reported
            // value, else size times limit price, or the average when no limit is set: size 2,
            // limit 0, average 30 gives 60.
            orderQuantity = placedQuantity;
            orderNotional = recordedNotional > 0m ? recordedNotional : placedQuantity * (limitPrice > 0m ? limitPrice : priceAverage);
        }

        // Trade id and both timestamps default to 0 when missing or not integers.
        var tradeId = ParseLong(order.TradeId);
        var transactionTime = ParseLong(order.CTime);
        var eventTime = ParseLong(order.UTime);
        var isMaker = order.TradeScope == StringCache.GetText31();
        // Cumulative quote is rebuilt as filled base times average price, and stays 0 until an
        // average exists.
        var referencePrice = priceAverage > 0m ? filledBase * priceAverage : 0m;
        var (commissionAmount, commissionAsset) = ExtractCommission(order);

        // TransactionTime takes the update time and OrderCreationTime the creation time.
        return new BitgetSpotExecutionReport(
            eventTime: eventTime,
            transactionTime: eventTime,
            orderCreationTime: transactionTime,
            symbol: order.InstId,
            clientOrderId: order.ClientOid ?? string.Empty,
            side: side,
            orderType: orderType,
            originalQuantity: orderQuantity,
            price: limitPrice,
            orderStatus: orderStatus,
            executionType: executionType,
            orderId: orderId,
            cumulativeFilledQuantity: filledBase,
            lastExecutedQuantity: lastFilledBase,
            lastExecutedPrice: lastPrice > 0m ? lastPrice : priceAverage,
            cumulativeQuoteQuantity: referencePrice,
            lastQuoteQuantity: lastQuantity,
            quoteOrderQuantity: orderNotional,
            tradeId: tradeId,
            isMaker: isMaker,
            commissionAmount: commissionAmount,
            commissionAsset: commissionAsset);
    }

    /// <summary>
    /// Only the one recognised force value maps to PostOnly; anything else, including null, gives
    /// Limit.
    /// </summary>
    private static OrderType ToOrderType(string? force)
    {
        return force switch
        {
            var value when value == StringCache.GetText32() => OrderType.LimitMaker,
            _ => OrderType.Limit
        };
    }

    /// <summary>
    /// Prefers the first fee detail entry, then the fill fee fields, else reports no commission;
    /// Math.Abs turns a negative fee string into a positive amount.
    /// </summary>
    private static (decimal Amount, string? Asset) ExtractCommission(BitgetSpotOrderWsItem order)
    {
        if (order.FeeDetail is { Count: > 0 })
        {
            var feeDetail = order.FeeDetail[0];
            return (Math.Abs(ParseDecimal(feeDetail.Fee)), feeDetail.FeeCoin);
        }

        if (!string.IsNullOrEmpty(order.FillFee))
        {
            return (Math.Abs(ParseDecimal(order.FillFee)), order.FillFeeCoin);
        }

        return (0m, null);
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts signs, exponents and thousands
    /// separators; anything still unparsable or out of decimal range becomes 0.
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

    private static decimal CalculateQuoteAmount(
        decimal baseQuantity,
        decimal price)
    {
        return baseQuantity * price;
    }

    /// <summary>
    /// Text outside long's range fails TryParse and, like null or empty input, gives 0.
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
