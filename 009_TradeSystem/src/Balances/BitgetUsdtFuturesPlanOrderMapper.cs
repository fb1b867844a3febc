/*
 * Turns a plan order or TP/SL push item into an execution report that carries only order-level
 * state. The null guards and side mapping follow the regular order mapper. Status texts map either
 * to New or to Canceled, so this report never shows a fill. Every fill, trade and fee field is
 * fixed at zero, false or null. Numeric fields are parsed with the invariant culture, and a
 * missing or unparsable value becomes zero.
 */
using System.Globalization;
using App.Strings;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.UsdtFutures.UserData;
using TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

namespace Balances;

/// <summary>
/// 将 Bitget USDT-M 合约计划委托/止盈止损 WebSocket 的
/// <see cref="BitgetUsdtFuturesPlanOrderWsItem"/> 映射为 <see cref="BitgetUsdtFuturesExecutionReport"/>。
/// </summary>
internal static class BitgetUsdtFuturesPlanOrderMapper
{
    public static BitgetUsdtFuturesExecutionReport? ToPlanExecutionReport(BitgetUsdtFuturesPlanOrderWsItem d)
    {
        if (string.IsNullOrEmpty(d.InstId) || string.IsNullOrEmpty(d.OrderId))
            return null;

        // A non-integer order ID drops the item, because the report needs a numeric exchange order
        // ID.
        if (!long.TryParse(d.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exchangeOrderId))
            return null;

        var side = d.Side switch
        {
            var s when s == StringCache.GetText21() => OrderSide.Buy,
            var s when s == StringCache.GetText22() => OrderSide.Sell,
            _ => OrderSide.Buy,
        };

        // Bitget 计划委托：orderType = limit/market；side = buy/sell。
        var orderType = d.OrderType == StringCache.GetText23() ? OrderType.Limit : OrderType.Market;

        // One text maps to New and six map to Canceled, so no status here ever yields
        // PartiallyFilled or Filled. Any other text is reported as New.
        var (orderStatus, executionType) = d.Status switch
        {
            var s when s == StringCache.GetText25() => (OrderStatus.New, ExecutionType.New),
            var s when s == StringCache.GetText30() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var s when s == StringCache.GetText29() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var s when s == StringCache.GetText34() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var s when s == StringCache.GetText33() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var s when s == StringCache.GetText35() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var s when s == StringCache.GetText36() => (OrderStatus.Canceled, ExecutionType.Canceled),
            _ => (OrderStatus.New, ExecutionType.New),
        };

        // Each value is 0 when absent, which the price precedence below uses to mean "not set".
        var qty = ParseDecimal(d.Size);
        var execPrice = ParseDecimal(d.ExecutePrice);
        var limitPrice = ParseDecimal(d.Price);
        // Example: an execution price of 0, a limit price of 0 and a trigger price of 2500 give an
        // order price of 2500. When all three are missing, the price is 0.
        var triggerPrice = ParseDecimal(d.TriggerPrice);

        // 计划委托触发后会转为限价单或市价单，取下单执行价（执行时才有），否则取限价，再次取触发价
        var orderPrice = execPrice > 0m ? execPrice : limitPrice > 0m ? limitPrice : triggerPrice;

        // Unparsable timestamps become 0, and the update time is reported as both event time and
        // transaction time.
        var createdMs = ParseInt64(d.CTime);
        var updatedMs = ParseInt64(d.UTime);

        return new BitgetUsdtFuturesExecutionReport(
            eventTimeMs: updatedMs,
            txTimeMs: updatedMs,
            orderCreationTimeMs: createdMs,
            symbol: d.InstId,
            clientOrderId: d.ClientOid ?? string.Empty,
            side: side,
            orderType: orderType,
            orderQuantity: qty,
            orderPrice: orderPrice,
            orderStatus: orderStatus,
            executionType: executionType,
            exchangeOrderId: exchangeOrderId,
            // 计划委托的成交相关字段均为 0
            filledQuantity: 0m,
            cumulativeQuoteQuantity: 0m,
            lastFilledQuantity: 0m,
            lastFilledPrice: 0m,
            lastFilledQuoteQuantity: 0m,
            notionalQuantity: 0m,
            tradeId: 0L,
            isMaker: false,
            commission: 0m,
            commissionAsset: null);
    }

    private static decimal ParseDecimal(string? value)
    {
        // NumberStyles.Any under the invariant culture also accepts exponents and signs; an empty
        // or unparsable value becomes 0.
        if (string.IsNullOrEmpty(value)) return 0m;
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }

    private static long ParseInt64(string? value)
    {
        // Only plain integers parse, so a decimal timestamp string such as "1.0" returns 0.
        if (string.IsNullOrEmpty(value)) return 0L;
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L;
    }
}
