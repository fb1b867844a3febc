/*
 * Turns one futures order push item into an execution report, or returns null when the symbol or
 * order ID is missing or the order ID is not an integer. Side, order type, status and trade scope
 * are matched against cached texts from StringCache; unmatched values fall back to Buy, Limit and
 * New. Every numeric field goes through ParseDecimal or ParseInt64, so a missing or unparsable
 * value becomes zero. Quote amounts are then derived from those numbers, and ParseFee supplies the
 * commission.
 */
using System.Globalization;
using App.Strings;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.UsdtFutures.UserData;
using TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

namespace Balances;

/// <summary>
/// 将 Bitget USDT-M 合约私有 WebSocket 的 <see cref="BitgetUsdtFuturesOrderWsItem"/> 映射为 <see cref="BitgetUsdtFuturesExecutionReport"/>。
/// </summary>
internal static class BitgetUsdtFuturesOrderMapper
{
    public static BitgetUsdtFuturesExecutionReport? ToExecutionReport(BitgetUsdtFuturesOrderWsItem d)
    {
        // The report needs both a symbol and an exchange order ID, so a push item lacking either
        // is dropped.
        if (string.IsNullOrEmpty(d.InstId) || string.IsNullOrEmpty(d.OrderId))
            return null;

        // The order ID must parse as a 64-bit integer; a non-numeric ID yields null instead of
        // throwing.
        if (!long.TryParse(d.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exchangeOrderId))
            return null;

        // A side that matches neither cached text is reported as Buy.
        var side = d.Side switch
        {
            var s when s == StringCache.GetText21() => OrderSide.Buy,
            var s when s == StringCache.GetText22() => OrderSide.Sell,
            _ => OrderSide.Buy,
        };

        // Only the first matched text goes through MapLimitType, so the Force value can turn a
        // limit order into LimitMaker; an unmatched type is reported as Limit.
        var orderType = d.OrderType switch
        {
            var t when t == StringCache.GetText23() => MapLimitType(d.Force),
            var t when t == StringCache.GetText24() => OrderType.Market,
            _ => OrderType.Limit,
        };

        // Bitget 的 status 字段为终态/活跃状态，executionType 为本次变更类型
        var (orderStatus, executionType) = d.Status switch
        {
            var s when s == StringCache.GetText25() => (OrderStatus.New, ExecutionType.New),
            var s when s == StringCache.GetText26() => (OrderStatus.New, ExecutionType.New),
            var s when s == StringCache.GetText27() => (OrderStatus.PartiallyFilled, ExecutionType.Trade),
            var s when s == StringCache.GetText28() => (OrderStatus.Filled, ExecutionType.Trade),
            var s when s == StringCache.GetText29() => (OrderStatus.Canceled, ExecutionType.Canceled),
            var s when s == StringCache.GetText30() => (OrderStatus.Canceled, ExecutionType.Canceled),
            _ => (OrderStatus.New, ExecutionType.New),
        };

        // Each of these is 0 when the field is absent or unparsable, and the lines below rely on
        // that.
        var qty = ParseDecimal(d.Size);
        var price = ParseDecimal(d.Price);
        var avgPrice = ParseDecimal(d.PriceAvg);
        var filledQty = ParseDecimal(d.AccBaseVolume);
        var lastQty = ParseDecimal(d.BaseVolume);
        var lastPrice = ParseDecimal(d.FillPrice);
        var notionalUsd = ParseDecimal(d.NotionalUsd);

        // Cumulative quote is filled quantity times average price, for example 0.5 × 60000 =
        // 30000; with no average price it stays 0.
        var cumQuote = avgPrice > 0m ? filledQty * avgPrice : 0m;
        // Last quote follows the same rule with the last fill, for example 0.2 × 100 = 20.
        var lastQuote = lastPrice > 0m ? lastQty * lastPrice : 0m;

        var tradeId = ParseInt64(d.TradeId);
        var createdMs = ParseInt64(d.CTime);
        var updatedMs = ParseInt64(d.UTime);

        // This is true only on an exact match, so a null TradeScope counts as taker.
        var isMaker = d.TradeScope == StringCache.GetText31();
        var (commission, commissionAsset) = ParseFee(d);

        // Event time and transaction time both use the update time. The last fill price falls back
        // to the average price when no fill price was pushed.
        return new BitgetUsdtFuturesExecutionReport(
            eventTimeMs: updatedMs,
            txTimeMs: updatedMs,
            orderCreationTimeMs: createdMs,
            symbol: d.InstId,
            clientOrderId: d.ClientOid ?? string.Empty,
            side: side,
            orderType: orderType,
            orderQuantity: qty,
            orderPrice: price,
            orderStatus: orderStatus,
            executionType: executionType,
            exchangeOrderId: exchangeOrderId,
            filledQuantity: filledQty,
            cumulativeQuoteQuantity: cumQuote,
            lastFilledQuantity: lastQty,
            lastFilledPrice: lastPrice > 0m ? lastPrice : avgPrice,
            lastFilledQuoteQuantity: lastQuote,
            notionalQuantity: notionalUsd,
            tradeId: tradeId,
            isMaker: isMaker,
            commission: commission,
            commissionAsset: commissionAsset);
    }

    // 为简化，Bitget 的 postOnly 作为 LIMIT_MAKER；其余 limit 视为 LIMIT
    private static OrderType MapLimitType(string? force) =>
        force == StringCache.GetText32() ? OrderType.LimitMaker : OrderType.Limit;

    /// <summary>从 feeDetail 或直接的 fee/feeCoin 字段中提取手续费。优先取 feeDetail[0]。</summary>
    private static (decimal Commission, string? Asset) ParseFee(BitgetUsdtFuturesOrderWsItem d)
    {
        // Only the first fee entry is used; any further fee coins are ignored.
        if (d.FeeDetail is { Count: > 0 } feeList)
        {
            var first = feeList[0];
            // Math.Abs keeps the commission non-negative whatever sign the feed sends, so -0.012
            // becomes 0.012.
            return (Math.Abs(ParseDecimal(first.Fee)), first.FeeCoin);
        }

        if (!string.IsNullOrEmpty(d.FillFee))
            return (Math.Abs(ParseDecimal(d.FillFee)), d.FillFeeCoin);

        // With neither fee source present, the commission is 0 and the asset is null.
        return (0m, null);
    }

    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrEmpty(value)) return 0m;
        // NumberStyles.Any under the invariant culture accepts signs, exponents and group
        // separators, so "1.5E-3" parses; a failed parse gives 0.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }

    private static long ParseInt64(string? value)
    {
        if (string.IsNullOrEmpty(value)) return 0L;
        // Integer style rejects decimals and exponents, so "1.7E12" returns 0.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L;
    }
}
