/*
 * Turns a BingX futures order-stream message into a BingXUsdtFuturesExecutionReport, or null when
 * it has no order, no symbol or no positive order id. Side, order type, status and execution type
 * codes go through lookup switches. Unknown values fall back to Buy, Limit, New and New, and
 * numeric strings go through Parse, which gives 0 on bad input.
 */
using System.Globalization;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.UsdtFutures.UserData.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.UserData.Mapping;

internal static class BingXUsdtFuturesOrderWsMapper
{
    public static BingXUsdtFuturesExecutionReport? Map(BingXUsdtFuturesOrderWsMessage msg)
    {
        var o = msg.Order;
        if (o is null || string.IsNullOrEmpty(o.Symbol) || o.OrderId <= 0)
            return null;

        var side = string.Equals(o.Side, "SELL", StringComparison.OrdinalIgnoreCase)
            ? OrderSide.Sell
            : OrderSide.Buy;

        var execType = MapExecutionType(o.ExecutionType);

        // Realized profit is read only for trade and calculated events; every other event reports
        // null, not zero.
        decimal? rpl = null;
        if (execType == ExecutionType.Trade || execType == ExecutionType.Calculated)
            rpl = Parse(o.RealizedProfit);

        // Transaction time uses the order's T when positive, then the envelope's T, then E. The
        // report's eventTime is always E.
        var eventTime = o.TradeTime > 0 ? o.TradeTime
                      : msg.UpdateTime > 0 ? msg.UpdateTime
                      : msg.EventTime;

        // Commission is stored as a magnitude and an empty asset becomes null. The raw order type
        // is upper-cased, or empty when missing, for string checks such as the rebinder's.
        return new BingXUsdtFuturesExecutionReport(
            eventTime: msg.EventTime,
            transactionTime: eventTime,
            symbol: o.Symbol,
            clientOrderId: BuildClientOrderId(o),
            side: side,
            orderType: MapOrderType(o.OrderType),
            originalQuantity: Parse(o.OriginalQuantity),
            price: Parse(o.Price),
            stopPrice: Parse(o.StopPrice),
            orderStatus: MapOrderStatus(o.OrderStatus),
            executionType: execType,
            orderId: o.OrderId,
            cumulativeFilledQuantity: Parse(o.CumulativeFilledQuantity),
            lastExecutedQuantity: Parse(o.LastExecutedQuantity),
            lastExecutedPrice: Parse(o.LastExecutedPrice),
            commissionAmount: Math.Abs(Parse(o.Commission)),
            commissionAsset: string.IsNullOrEmpty(o.CommissionAsset) ? null : o.CommissionAsset,
            realizedPnl: rpl,
            rawOrderType: o.OrderType?.ToUpperInvariant() ?? string.Empty);
    }

    /// <summary>
    /// An exchange-supplied client id is kept. Without one, only zero-quantity stop and take orders
    /// get a synthetic id. Example: order 12345 with q "0" and type "take_profit_market" gives
    /// "TP#12345", while any nonzero quantity gives an empty id.
    /// </summary>
    private static string BuildClientOrderId(BingXUsdtFuturesOrderWsData o)
    {
        var cid = o.ClientOrderId ?? string.Empty;
        if (cid.Length > 0) return cid; 

        if (Parse(o.OriginalQuantity) != 0m)
            return string.Empty;

        var t = o.OrderType?.ToUpperInvariant();
        return t switch
        {
            "STOP_MARKET" or "STOP" => "SL#" + o.OrderId,
            "TAKE_PROFIT_MARKET" or "TAKE_PROFIT" => "TP#" + o.OrderId,
            _ => string.Empty
        };
    }

    /// <summary>
    /// STOP and TRIGGER_LIMIT both map to StopLossLimit, and STOP_MARKET and TRIGGER_MARKET both
    /// map to StopLoss. Null or unrecognised types become Limit.
    /// </summary>
    private static OrderType MapOrderType(string? type) => type?.ToUpperInvariant() switch
    {
        "MARKET" => OrderType.Market,
        "LIMIT" => OrderType.Limit,
        "STOP" => OrderType.StopLossLimit,
        "STOP_MARKET" => OrderType.StopLoss,
        "TAKE_PROFIT" => OrderType.TakeProfitLimit,
        "TAKE_PROFIT_MARKET" => OrderType.TakeProfit,
        "TRIGGER_LIMIT" => OrderType.StopLossLimit,
        "TRIGGER_MARKET" => OrderType.StopLoss,
        "TRAILING_STOP_MARKET" => OrderType.TrailingStopMarket,
        "TRAILING_TP_SL" => OrderType.TrailingStopMarket,
        "LIQUIDATION" => OrderType.Liquidation,
        _ => OrderType.Limit
    };

    /// <summary>
    /// PENDING and any unrecognised or missing status count as New, so the rebinder's New filter
    /// also lets them through. FAILED maps to Rejected, and both spellings of cancelled are
    /// accepted.
    /// </summary>
    private static OrderStatus MapOrderStatus(string? status) => status?.ToUpperInvariant() switch
    {
        "NEW" => OrderStatus.New,
        "PENDING" => OrderStatus.New, 
        "PARTIALLY_FILLED" => OrderStatus.PartiallyFilled,
        "FILLED" => OrderStatus.Filled,
        "CANCELED" => OrderStatus.Canceled,
        "CANCELLED" => OrderStatus.Canceled,
        "EXPIRED" => OrderStatus.Expired,
        "FAILED" => OrderStatus.Rejected,
        _ => OrderStatus.New
    };

    /// <summary>
    /// Unknown or missing execution types become New, so they carry no realized profit.
    /// </summary>
    private static ExecutionType MapExecutionType(string? type) => type?.ToUpperInvariant() switch
    {
        "NEW" => ExecutionType.New,
        "TRADE" => ExecutionType.Trade,
        "CANCELED" => ExecutionType.Canceled,
        "CANCELLED" => ExecutionType.Canceled,
        "EXPIRED" => ExecutionType.Expired,
        "CALCULATED" => ExecutionType.Calculated,
        _ => ExecutionType.New
    };

    /// <summary>
    /// NumberStyles.Any with invariant culture accepts signs, exponents and group separators; null
    /// or unparsable text gives 0.
    /// </summary>
    private static decimal Parse(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0m;
}
