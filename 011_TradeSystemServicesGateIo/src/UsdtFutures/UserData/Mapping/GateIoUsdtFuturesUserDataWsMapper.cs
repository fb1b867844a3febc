/*
 * Turns Gate.io USDT futures websocket user-data items into core execution reports and account
 * balance updates. Each order, trade and conditional mapper takes one JSON item, the frame time
 * and the contract size. It multiplies the signed contract count by the contract size to get a
 * base quantity, and uses the sign for the side. MapConditional gets its parsed fields from
 * ResolveConditional, where a caller-supplied kind lookup wins over a kind read from the order
 * text. Finished regular orders get their status from MapFinish. Items with no contract or no
 * positive id are dropped as null.
 */
using System;
using System.Collections.Generic;
using TradeSystem.Core.Account;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.UserData.Mapping;

internal static class GateIoUsdtFuturesUserDataWsMapper
{
    /// <summary>
    /// Maps one order item. Size and left are signed contract counts, so with size -10, left -4 and
    /// contractSize 0.01 the result is Sell, quantity 0.1 and filled 0.06.
    /// </summary>
    public static GateIoExecutionReport? MapOrder(System.Text.Json.JsonElement item,
        long frameTimeMs, decimal contractSize)
    {
        string contract = Common.GateIoJson.ReadString(item, "contract");

        if (string.IsNullOrEmpty(contract) ||
            !Common.GateIoJson.ReadInt64(item, "id", out long orderId) ||
            orderId <= 0)
        {
            return null;
        }

        decimal size = Common.GateIoJson.ReadDecimalOrDefault(item, "size");
        decimal left = Common.GateIoJson.ReadDecimalOrDefault(item, "left");
        decimal price = Common.GateIoJson.ReadDecimalOrDefault(item, "price");
        decimal average = Common.GateIoJson.ReadDecimalOrDefault(item, "fill_price");
        // Missing fields fall back to an open status, an empty finish reason and a GTC time in
        // force, so the later string comparisons never see null.
        string status = Common.GateIoJson.ReadString(item, "status") ?? "open";
        string finish = Common.GateIoJson.ReadString(item, "finish_as") ?? string.Empty;
        string tif = Common.GateIoJson.ReadString(item, "tif") ?? "gtc";
        // A finished order can report size as zero, so the sign of left decides the side then; a
        // zero size and zero left gives Buy.
        OrderSide side = (size != decimal.Zero ? size : left) < decimal.Zero ? OrderSide.Sell : OrderSide.Buy;
        decimal quantityBase = decimal.Abs(size) * contractSize;
        decimal filledBase = decimal.Max(decimal.Zero, decimal.Abs(size) - decimal.Abs(left)) * contractSize;
        // Requiring some fill keeps an order with zero size and zero left from counting as filled
        // just because nothing remains.
        bool fullyFilled = left == decimal.Zero && filledBase > decimal.Zero;
        OrderStatus mappedStatus;
        ExecutionType mappedExecution;

        // Only a finished order is routed through MapFinish. A live order stays New, or becomes
        // PartiallyFilled once any base quantity has filled, and its execution type is New in both
        // cases.
        if (string.Equals(status, "finished", StringComparison.OrdinalIgnoreCase))
        {
            (mappedStatus, mappedExecution) = MapFinish(finish, fullyFilled);
        }
        else
        {
            mappedStatus = filledBase > decimal.Zero ? OrderStatus.PartiallyFilled : OrderStatus.New;
            mappedExecution = ExecutionType.New;
        }

        // The item carries no order type, so a zero price with IOC time in force is read as a
        // market order. A zero-price GTC order is still mapped as Limit.
        bool isMarket = price == decimal.Zero && string.Equals(tif, "ioc", StringComparison.OrdinalIgnoreCase);
        long createdAt = GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time");
        long finishedAt = GateIoUserDataMapping.ReadTimeMs(item, "finish_time_ms", "finish_time");
        long updatedAt = GateIoUserDataMapping.ReadTimeMs(item, "update_time_ms", "update_time");
        // The order time prefers the finish time, then the update time, and falls back to the
        // frame time when neither is positive.
        long orderTime = finishedAt > 0 ? finishedAt : updatedAt > 0 ? updatedAt : frameTimeMs;
        string? clientOrderId = GateIoUserDataMapping.ClientOrderIdFromText(
            Common.GateIoJson.ReadString(item, "text"));

        // The event time is the frame time when positive, else the order time. Filled base goes
        // into both filled slots, and the quote amount is filled times the average fill price.
        // Fee, fee asset and trade id are left empty, with -1 as the id.
        return new GateIoExecutionReport(
            "futures.orders",
            frameTimeMs > 0 ? frameTimeMs : orderTime,
            orderTime,
            createdAt,
            contract,
            clientOrderId,
            side,
            isMarket ? OrderType.Market : OrderType.Limit,
            GateIoUserDataMapping.TimeInForceFromString(tif),
            quantityBase,
            price,
            mappedStatus,
            mappedExecution,
            orderId,
            filledBase,
            filledBase,
            average,
            filledBase * average,
            decimal.Zero,
            null,
            false,
            -1,
            false,
            null,
            finish,
            decimal.Zero);
    }

    /// <summary>
    /// Maps one fill. The fill size is used as both quantity and filled amount, so every trade
    /// report is Filled with execution Trade, whatever state the parent order is in.
    /// </summary>
    public static GateIoExecutionReport? MapUserTrade(System.Text.Json.JsonElement item,
        long frameTimeMs, decimal contractSize)
    {
        string contract = Common.GateIoJson.ReadString(item, "contract");

        if (string.IsNullOrEmpty(contract) ||
            !Common.GateIoJson.ReadInt64(item, "id", out long tradeId) ||
            tradeId <= 0)
        {
            return null;
        }

        // The result of the order id read is discarded, so a fill without order_id is still
        // reported, with whatever value the read left behind.
        _ = Common.GateIoJson.ReadInt64(item, "order_id", out long orderId);
        decimal size = Common.GateIoJson.ReadDecimalOrDefault(item, "size");
        decimal quantityBase = decimal.Abs(size) * contractSize;
        decimal price = Common.GateIoJson.ReadDecimalOrDefault(item, "price");
        long tradeTime = GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time");

        // The fee is reported as an absolute amount in USDT. The maker flag is true only when the
        // role field equals "maker", ignoring case.
        return new GateIoExecutionReport(
            "futures.usertrades",
            frameTimeMs > 0 ? frameTimeMs : tradeTime,
            tradeTime > 0 ? tradeTime : frameTimeMs,
            0,
            contract,
            GateIoUserDataMapping.ClientOrderIdFromText(Common.GateIoJson.ReadString(item, "text")),
            size < decimal.Zero ? OrderSide.Sell : OrderSide.Buy,
            OrderType.Limit,
            TimeInForce.GTC,
            quantityBase,
            price,
            OrderStatus.Filled,
            ExecutionType.Trade,
            orderId,
            quantityBase,
            quantityBase,
            price,
            quantityBase * price,
            decimal.Abs(Common.GateIoJson.ReadDecimalOrDefault(item, "fee")),
            "USDT",
            false,
            tradeId,
            string.Equals(Common.GateIoJson.ReadString(item, "role"), "maker", StringComparison.OrdinalIgnoreCase),
            null,
            string.Empty,
            decimal.Zero);
    }

    /// <summary>
    /// Reports a conditional order as New only while its status is "open". Any other status,
    /// including a triggered one, becomes Canceled. The client id is rebuilt by
    /// GateIoOrderText.Marker from the kind and id, and the reason is finish_as, or the raw status
    /// when that is empty.
    /// </summary>
    public static GateIoExecutionReport? MapConditional(System.Text.Json.JsonElement item,
        long frameTimeMs, decimal contractSize,
        Func<string, long, ActiveOrderKind?> kindLookup)
    {
        ConditionalInfo? info = ResolveConditional(item, contractSize, kindLookup);

        if (info is null)
        {
            return null;
        }

        string status = Common.GateIoJson.ReadString(item, "status") ?? "open";
        bool active = string.Equals(status, "open", StringComparison.OrdinalIgnoreCase);
        string finish = Common.GateIoJson.ReadString(item, "finish_as") ?? string.Empty;
        long createdAt = GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time");
        long finishedAt = GateIoUserDataMapping.ReadTimeMs(item, "finish_time_ms", "finish_time");
        // Unlike MapOrder, no update time is read here, so a live conditional order is stamped
        // with the frame time.
        long orderTime = finishedAt > 0 ? finishedAt : frameTimeMs;

        return new GateIoExecutionReport(
            "futures.autoorders",
            frameTimeMs > 0 ? frameTimeMs : createdAt,
            orderTime,
            createdAt,
            info.Contract,
            GateIoOrderText.Marker(info.Kind, info.Id),
            info.Side,
            GateIoConditionalKind.OrderTypeFor(info.Kind, info.IsLimit),
            TimeInForce.GTC,
            info.QuantityBase,
            info.Price,
            active ? OrderStatus.New : OrderStatus.Canceled,
            active ? ExecutionType.New : ExecutionType.Canceled,
            info.Id,
            decimal.Zero,
            decimal.Zero,
            decimal.Zero,
            decimal.Zero,
            decimal.Zero,
            null,
            false,
            -1,
            false,
            null,
            string.IsNullOrEmpty(finish) ? status : finish,
            info.TriggerPrice);
    }

    /// <summary>
    /// Shared by MapConditional and any caller that needs the parsed fields. The id comes from the
    /// outer item, while contract, size, price, close flags and text come from the nested initial
    /// object.
    /// </summary>
    public static ConditionalInfo? ResolveConditional(System.Text.Json.JsonElement item,
        decimal contractSize, Func<string, long, ActiveOrderKind?> kindLookup)
    {
        if (!Common.GateIoJson.ReadInt64(item, "id", out long id) || id <= 0)
        {
            return null;
        }

        // A missing initial or trigger object becomes a default element, so the reads below run
        // unchanged. A missing contract then ends the method through the empty-contract check.
        System.Text.Json.JsonElement order = item.TryGetProperty("initial", out System.Text.Json.JsonElement i)
            ? i
            : default;

        System.Text.Json.JsonElement trigger = item.TryGetProperty("trigger", out System.Text.Json.JsonElement t)
            ? t
            : default;

        string contract = Common.GateIoJson.ReadString(order, "contract");

        if (string.IsNullOrEmpty(contract))
        {
            return null;
        }

        decimal size = Common.GateIoJson.ReadDecimalOrDefault(order, "size");
        decimal price = Common.GateIoJson.ReadDecimalOrDefault(order, "price");
        bool close = Common.GateIoJson.ReadBool(order, "close") ||
            Common.GateIoJson.ReadBool(order, "is_close");
        string kind = Common.GateIoJson.ReadString(item, "order_type") ?? string.Empty;
        // An order counts as closing a position if either close flag is set or its order_type
        // contains "close" in any case.
        bool closesPosition = close || kind.Contains("close", StringComparison.OrdinalIgnoreCase);

        // Trigger rule 1 means the price must rise to the trigger. Any other value, or no rule at
        // all, is treated as "<=".
        string comparison = Common.GateIoJson.ReadInt64(trigger, "rule", out long rule)
            ? rule == 1 ? ">=" : "<="
            : "<=";

        // The caller's lookup by contract and id is consulted first, and the kind encoded in the
        // order text only when the lookup returns null.
        ActiveOrderKind? knownKind = kindLookup(contract, id)
            ?? GateIoOrderText.KindFromText(Common.GateIoJson.ReadString(order, "text"));
        // Close-long and close-short order types fix the side first, because closing a long sells
        // and closing a short buys. The size sign comes next, then the known kind with the
        // comparison, and Buy is the last resort.
        OrderSide side = (kind.StartsWith("close-long", StringComparison.OrdinalIgnoreCase) ||
            kind.StartsWith("plan-close-long", StringComparison.OrdinalIgnoreCase)) ? OrderSide.Sell
            : (kind.StartsWith("close-short", StringComparison.OrdinalIgnoreCase) ||
            kind.StartsWith("plan-close-short", StringComparison.OrdinalIgnoreCase)) ? OrderSide.Buy
            : size != decimal.Zero ? (size < decimal.Zero ? OrderSide.Sell : OrderSide.Buy)
            : knownKind is not null ? GateIoConditionalKind.SideFor(knownKind.Value, comparison)
            : OrderSide.Buy;
        // When neither source knows the kind, it is inferred from the resolved side, the
        // comparison and the close flag.
        ActiveOrderKind conditionalKind = knownKind
            ?? GateIoConditionalKind.Infer(side, comparison, closesPosition);
        decimal triggerPrice = Common.GateIoJson.ReadDecimalOrDefault(trigger, "price");

        // A positive price marks the order as a limit order once triggered; a zero price means it
        // triggers as market.
        return new ConditionalInfo(
            id,
            contract,
            conditionalKind,
            side,
            price > decimal.Zero,
            price,
            triggerPrice,
            decimal.Abs(size) * contractSize,
            closesPosition);
    }

    /// <summary>
    /// Builds one balance update from every result item whose balance field reads as a decimal. It
    /// returns null when none do, so callers can skip empty frames.
    /// </summary>
    public static GateIoAccountPositionUpdate? MapBalances(System.Text.Json.JsonElement root)
    {
        long frameTime = GateIoUserDataMapping.ReadFrameTimeMs(root);
        var balances = new List<IBalance>();
        string? market = null;

        foreach (System.Text.Json.JsonElement item in GateIoUserDataMapping.ResultItems(root))
        {
            if (!Common.GateIoJson.ReadDecimal(item, "balance", out decimal balance))
            {
                continue;
            }

            // The market is taken from the first usable item that has a type and is not
            // overwritten later.
            market ??= Common.GateIoJson.ReadString(item, "type");

            string asset = Common.GateIoJson.ReadString(item, "currency") ?? "USDT";
            // The same balance value fills the first and last amounts, with zero between them, and
            // the currency defaults to USDT.
            balances.Add(new GateIoBalance(asset, balance, decimal.Zero, balance));
        }

        return balances.Count > 0 ? new GateIoAccountPositionUpdate(
            "futures.balances",
            frameTime,
            market,
            balances) : null;
    }

    /// <summary>
    /// Picks the final status for a finished order. A cancel or a liquidation on an order with
    /// nothing left still reports Filled, so a fully filled order is never shown as Canceled. An
    /// unknown reason maps the same way as a cancel.
    /// </summary>
    private static (OrderStatus Status, ExecutionType Execution) MapFinish(
        string finishAs, bool fullyFilled)
    {
        return finishAs.ToLowerInvariant() switch
        {
            "filled" => (OrderStatus.Filled, ExecutionType.New),
            "cancelled" or "canceled" => (fullyFilled ? OrderStatus.Filled : OrderStatus.Canceled,
                ExecutionType.Canceled),
            "ioc" or "fok" or "poc" => fullyFilled ? (OrderStatus.Filled, ExecutionType.New)
                : (OrderStatus.Expired, ExecutionType.Expired),
            "liquidated" or "auto_deleveraged" => fullyFilled
                ? (OrderStatus.Filled, ExecutionType.Calculated)
                : (OrderStatus.Canceled, ExecutionType.Canceled),
            _ => fullyFilled ? (OrderStatus.Filled, ExecutionType.New)
                : (OrderStatus.Canceled, ExecutionType.Canceled)
        };
    }

    /// <summary>
    /// Holds the parsed fields of one conditional order. QuantityBase is already the absolute size
    /// times the contract size.
    /// </summary>
    public sealed record ConditionalInfo(long Id, string Contract,
        ActiveOrderKind Kind, OrderSide Side, bool IsLimit, decimal Price,
        decimal TriggerPrice, decimal QuantityBase, bool ClosesPosition);
}
