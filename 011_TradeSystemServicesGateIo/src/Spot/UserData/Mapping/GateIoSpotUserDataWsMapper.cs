/*
 * Turns items from gate.io spot private websocket channels into shared execution reports and
 * account updates: order updates, single user trades, price-triggered orders and balances. A
 * mapper returns null when an item lacks the fields it needs, so the caller can skip it. The three
 * order mappers each take one item plus the frame timestamp, and each uses the item's own time in
 * place of the frame time when that is not positive. MapBalances instead takes the whole frame
 * root and walks its result items. MapOrder works out the fill quantities and passes finish events
 * to MapFinish, which picks the final status from the finish reason and whether the order is fully
 * filled.
 */
using System.Text.Json;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.Spot.UserData.Mapping;

/// <summary>
/// Event mapping for gate.io spot private-ws frames; returns null to ignore.
/// </summary>
internal static class GateIoSpotUserDataWsMapper
{
    /// <summary>Maps one item of the <c>spot.orders</c> <c>update</c> array, or null.</summary>
    public static GateIoExecutionReport? MapOrder(JsonElement item, long frameTimeMs)
    {
        // A symbol and a positive id are required; an item missing either, or with id zero or
        // negative, yields null rather than a report with no usable order id.
        var symbol = GateIoJson.ReadString(item, "currency_pair");
        if (string.IsNullOrEmpty(symbol)
            || !GateIoJson.ReadInt64(item, "id", out var orderId) || orderId <= 0) return null;

        // A missing event is treated as "update", which reaches the switch's default arm:
        // PartiallyFilled if anything executed, otherwise New.
        var gateEvent = GateIoJson.ReadString(item, "event") ?? "update";
        // An empty finish_as reaches MapFinish's default arm, which decides between Filled and
        // Canceled by fullyFilled alone.
        var finishAs = GateIoJson.ReadString(item, "finish_as") ?? string.Empty;
        var side = GateIoUserDataMapping.SideFromString(GateIoJson.ReadString(item, "side"));
        // The order type is compared without regard to case, and anything other than "market",
        // including a missing type, is reported as Limit below.
        var isMarket = string.Equals(GateIoJson.ReadString(item, "type"), "market", StringComparison.OrdinalIgnoreCase);
        var isMarketBuy = isMarket && side == OrderSide.Buy;
        // A market BUY's `amount` and `left` are in quote currency, so its executed quantity
        // comes from filled_amount, else filled_total / avg_deal_price.
        var details = GateIoJson.ReadDecimalOrDefault(item, "amount");
        var left = GateIoJson.ReadDecimalOrDefault(item, "left");
        var filledTotal = GateIoJson.ReadDecimalOrDefault(item, "filled_total");
        var avgDealPrice = GateIoJson.ReadDecimalOrDefault(item, "avg_deal_price");
        // A positive filled_amount is taken as the executed base quantity in either branch below,
        // ahead of any derived value.
        var filledInDetailsCurrency = GateIoJson.ReadDecimalOrDefault(item, "filled_amount");
        decimal executedBase;
        decimal orderQty;
        if (isMarketBuy)
        {
            // Example: no filled_amount, filled_total 100, avg_deal_price 25 gives 4 base units.
            // When the average price is zero the result is 0, so no division by zero happens.
            executedBase = filledInDetailsCurrency > 0m
                ? filledInDetailsCurrency
                : avgDealPrice > 0m ? filledTotal / avgDealPrice : 0m;
            // The quote-denominated amount cannot serve as a base quantity, so the order quantity
            // reported for a market buy is the executed base.
            orderQty = executedBase;
        }
        else
        {
            // Example: amount 10 and left 3 with no filled_amount gives 7. When left exceeds
            // amount, the result is clamped to 0.
            executedBase = filledInDetailsCurrency > 0m ? filledInDetailsCurrency : Math.Max(0m, details - left);
            orderQty = details;
        }
        // A market buy counts as full when nothing is left and something executed. Any other order
        // counts when executed reaches amount. Example: amount 10 with executed 10 is full; amount
        // 0 with executed 0 is not, because something must have executed.
        var fullyFilled = isMarketBuy ? left <= 0m && executedBase > 0m : executedBase > 0m && executedBase >= details;

        (OrderStatus status, ExecutionType type) = gateEvent switch
        {
            "put" => (OrderStatus.New, ExecutionType.New),
            "finish" => MapFinish(finishAs, fullyFilled),
            _ => (executedBase > 0m ? OrderStatus.PartiallyFilled : OrderStatus.New, ExecutionType.New)
        };

        // The helper is given a millisecond field name and a second field name; each time can
        // stand in for the frame time, or be replaced by it, when one of them is not positive.
        var updatedMs = GateIoUserDataMapping.ReadTimeMs(item, "update_time_ms", "update_time");
        var createMs = GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time");
        var feeCurrency = GateIoJson.ReadString(item, "fee_currency");

        // LastQuantity and CumulativeQuantity both carry the total executed base. The fee is made
        // non-negative, an empty fee currency becomes null, and the raw finish_as is kept as
        // ExecutionMethod.
        return new GateIoExecutionReport("spot.orders",
            EventTimeMs: frameTimeMs > 0 ? frameTimeMs : updatedMs,
            TransactionTimeMs: updatedMs > 0 ? updatedMs : frameTimeMs,
            OrderCreateTimeMs: createMs,
            Symbol: symbol,
            ClientOrderId: GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(item, "text")),
            Side: side,
            Type: isMarket ? OrderType.Market : OrderType.Limit,
            TimeInForce: GateIoUserDataMapping.TimeInForceFromString(GateIoJson.ReadString(item, "time_in_force")),
            OrderQuantity: orderQty,
            OrderPrice: GateIoJson.ReadDecimalOrDefault(item, "price"),
            Status: status,
            ExecutionType: type,
            OrderId: orderId,
            LastQuantity: executedBase,
            CumulativeQuantity: executedBase,
            LastPrice: avgDealPrice,
            LastQuoteQuantity: filledTotal,
            CommissionAmount: Math.Abs(GateIoJson.ReadDecimalOrDefault(item, "fee")),
            CommissionAsset: string.IsNullOrEmpty(feeCurrency) ? null : feeCurrency,
            OrderIsWorking: false,
            TradeId: -1,
            IsMaker: false,
            RealizedProfit: null,
            ExecutionMethod: finishAs,
            StopPrice: 0m);
    }

    /// <summary>Maps one item of the <c>spot.usertrades</c> <c>update</c> array — a single execution,
    /// routed to its order by the trade's <c>order_id</c>; ClientOrderId comes from <c>text</c>.</summary>
    public static GateIoExecutionReport? MapUserTrade(JsonElement item, long frameTimeMs)
    {
        var symbol = GateIoJson.ReadString(item, "currency_pair");
        // Here the positive id is the trade id; the order id is read separately below.
        if (string.IsNullOrEmpty(symbol)
            || !GateIoJson.ReadInt64(item, "id", out var tradeId) || tradeId <= 0) return null;

        // The result of this read is not checked, so orderId holds whatever ReadInt64 leaves in
        // it, whether or not order_id is present.
        GateIoJson.ReadInt64(item, "order_id", out var orderId);
        // Each trade item is one execution, so its amount serves as the order, last and cumulative
        // quantity.
        var quantity = GateIoJson.ReadDecimalOrDefault(item, "amount");
        var price = GateIoJson.ReadDecimalOrDefault(item, "price");
        var createMs = GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time");
        var feeCurrency = GateIoJson.ReadString(item, "fee_currency");

        // The quote quantity is derived as amount times price. Example: 0.5 at 20000 gives 10000.
        // The maker flag is true only when role is "maker", compared without regard to case.
        return new GateIoExecutionReport("spot.usertrades",
            EventTimeMs: frameTimeMs > 0 ? frameTimeMs : createMs,
            TransactionTimeMs: createMs > 0 ? createMs : frameTimeMs,
            OrderCreateTimeMs: 0,
            Symbol: symbol,
            ClientOrderId: GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(item, "text")),
            Side: GateIoUserDataMapping.SideFromString(GateIoJson.ReadString(item, "side")),
            Type: OrderType.Limit,
            TimeInForce: TimeInForce.GTC,
            OrderQuantity: quantity,
            OrderPrice: price,
            Status: OrderStatus.Filled,
            ExecutionType: ExecutionType.Trade,
            OrderId: orderId,
            LastQuantity: quantity,
            CumulativeQuantity: quantity,
            LastPrice: price,
            LastQuoteQuantity: quantity * price,
            CommissionAmount: Math.Abs(GateIoJson.ReadDecimalOrDefault(item, "fee")),
            CommissionAsset: string.IsNullOrEmpty(feeCurrency) ? null : feeCurrency,
            OrderIsWorking: false,
            TradeId: tradeId,
            IsMaker: string.Equals(GateIoJson.ReadString(item, "role"), "maker", StringComparison.OrdinalIgnoreCase),
            RealizedProfit: null,
            ExecutionMethod: string.Empty,
            StopPrice: 0m);
    }

    /// <summary>Maps a <c>spot.priceorders</c> result object. The order kind comes from
    /// <c>kindLookup</c>, then from the order's text marker, and is otherwise inferred from
    /// the side and trigger rule.</summary>
    public static GateIoExecutionReport? MapConditional(
        JsonElement item, long frameTimeMs, Func<string, long, Core.Trading.ActiveOrderKind?> kindLookup)
    {
        // Price-triggered orders name their pair in "market" rather than "currency_pair"; the
        // symbol and a positive id are again required.
        var symbol = GateIoJson.ReadString(item, "market");
        if (string.IsNullOrEmpty(symbol)
            || !GateIoJson.ReadInt64(item, "id", out var orderId) || orderId <= 0) return null;

        // Two item shapes are handled. One nests the order fields in a "put" object and the
        // trigger in a "trigger" object. The other keeps them flat as order_type, trigger_rule and
        // trigger_price.
        var put = item.TryGetProperty("put", out var putEl) && putEl.ValueKind == JsonValueKind.Object;

        // When no trigger object is present, a default element is used and the nested-shape reads
        // below take from it.
        var trigger = item.TryGetProperty("trigger", out var triggerEl) && triggerEl.ValueKind == JsonValueKind.Object
            ? triggerEl : default;
        var orderEl = put ? putEl : item; // `market` stays on the frame root either way
        var side = GateIoUserDataMapping.SideFromString(GateIoJson.ReadString(orderEl, "side"));
        var isLimit = string.Equals(
            put ? GateIoJson.ReadString(putEl, "type") : GateIoJson.ReadString(item, "order_type"),
            "limit",
            StringComparison.OrdinalIgnoreCase);
        // A missing rule defaults to "<=", which feeds kind inference when neither the lookup nor
        // the text marker decides.
        var rule = (put ? GateIoJson.ReadString(trigger, "rule") : GateIoJson.ReadString(item, "trigger_rule")) ?? "<=";
        var triggerPrice = put ? GateIoJson.ReadDecimalOrDefault(trigger, "price") : GateIoJson.ReadDecimalOrDefault(item, "trigger_price");

        // A market BUY's `amount` is in quote currency, so it is reported as quote quantity.
        var orderQuantity = GateIoJson.ReadDecimalOrDefault(orderEl, "amount");
        var limitPrice = GateIoJson.ReadDecimalOrDefault(orderEl, "price");
        // A market buy is any order that is not limit and has the Buy side.
        var isMarketBuy = !isLimit && side == OrderSide.Buy;

        // Lookup wins over the text marker, which wins over inference; a spot order closes no
        // position, so inference passes closesPosition false, and the order's limit flag only feeds
        // the order type below.
        var kind = kindLookup(symbol, orderId)
            ?? GateIoOrderText.KindFromText(GateIoJson.ReadString(orderEl, "text"))
            ?? GateIoConditionalKind.Infer(side, rule, closesPosition: false);

        var status = GateIoJson.ReadString(item, "status") ?? string.Empty;
        var reason = GateIoJson.ReadString(item, "reason") ?? string.Empty;

        // In the nested shape an item is a creation only when status is "open". In the flat shape
        // it is a creation when reason is empty or "open". Every other item is reported as
        // Canceled.
        var isCreation = put
            ? string.Equals(status, "open", StringComparison.OrdinalIgnoreCase)
            : string.IsNullOrEmpty(reason) || string.Equals(reason, "open", StringComparison.OrdinalIgnoreCase);
        var orderStatus = isCreation ? OrderStatus.New : OrderStatus.Canceled;

        // The execution method is the reason if present, otherwise the status, otherwise "open".
        var executionMethod = string.IsNullOrEmpty(reason)
            ? (string.IsNullOrEmpty(status) ? "open" : status)
            : reason;

        var createMs = GateIoUserDataMapping.ReadTimeMs(item, "ctime_ms", "ctime");
        var finishMs = GateIoUserDataMapping.ReadTimeMs(item, "ftime_ms", "ftime");

        // Transaction time uses the finish time for a positive non-creation item, then the frame
        // time, then the creation time. The client order id is rebuilt from the resolved kind and
        // order id. A market buy reports zero order quantity and puts its quote amount in
        // LastQuoteQuantity.
        return new GateIoExecutionReport("spot.priceorders",
            EventTimeMs: frameTimeMs > 0 ? frameTimeMs : createMs,
            TransactionTimeMs: !isCreation && finishMs > 0 ? finishMs : frameTimeMs > 0 ? frameTimeMs : createMs,
            OrderCreateTimeMs: createMs,
            Symbol: symbol,
            ClientOrderId: GateIoOrderText.Marker(kind, orderId),
            Side: side,
            Type: GateIoConditionalKind.OrderTypeFor(kind, isLimit),
            TimeInForce: GateIoUserDataMapping.TimeInForceFromString(GateIoJson.ReadString(orderEl, "time_in_force")),
            OrderQuantity: isMarketBuy ? 0m : orderQuantity,
            OrderPrice: limitPrice,
            Status: orderStatus,
            ExecutionType: isCreation ? ExecutionType.New : ExecutionType.Canceled,
            OrderId: orderId,
            LastQuantity: 0m,
            CumulativeQuantity: 0m,
            LastPrice: 0m,
            LastQuoteQuantity: isMarketBuy ? orderQuantity : 0m,
            CommissionAmount: 0m,
            CommissionAsset: null,
            OrderIsWorking: false,
            TradeId: -1,
            IsMaker: false,
            RealizedProfit: null,
            ExecutionMethod: executionMethod,
            StopPrice: triggerPrice);
    }

    /// <summary>Maps <c>spot.balances</c> <c>update</c> items into the shared account/position update.</summary>
    public static GateIoAccountPositionUpdate? MapBalances(JsonElement root)
    {
        // The frame time comes from the root once and applies to every balance in the update.
        var frameTimeMs = GateIoUserDataMapping.ReadFrameTimeMs(root);
        var balances = new List<IBalance>();
        // The first non-null change_type among the items is kept for the whole update; later
        // values are ignored.
        string? changeType = null;

        foreach (var item in GateIoUserDataMapping.ResultItems(root))
        {
            var currency = GateIoJson.ReadString(item, "currency");
            // Items without a currency are skipped instead of failing the frame.
            if (string.IsNullOrEmpty(currency)) continue;
            var available = GateIoJson.ReadDecimalOrDefault(item, "available");
            var locked = GateIoJson.ReadDecimalOrDefault(item, "freeze");
            // A reported total wins. Otherwise it is available plus freeze, so 5 available and 2
            // frozen give 7.
            var total = GateIoJson.ReadDecimal(item, "total", out var reported) ? reported : available + locked;
            changeType ??= GateIoJson.ReadString(item, "change_type");
            balances.Add(new GateIoBalance(currency, available, locked, total));
        }

        // A frame with no usable balance items yields null, so no empty update is emitted.
        return balances.Count == 0
            ? null
            : new GateIoAccountPositionUpdate("spot.balances", frameTimeMs, changeType, balances);
    }

    /// <summary>Gate finishes an order when it stops being open, so the final status needs the fill amounts.</summary>
    private static (OrderStatus Status, ExecutionType Type) MapFinish(string finishAs, bool fullyFilled) =>
        finishAs.ToLowerInvariant() switch
        {
            "filled" => (OrderStatus.Filled, ExecutionType.New),
            "cancelled" or "canceled" => (
                fullyFilled ? OrderStatus.Filled : OrderStatus.Canceled,
                ExecutionType.Canceled),
            "ioc" or "fok" or "poc" => fullyFilled
                ? (OrderStatus.Filled, ExecutionType.New)
                : (OrderStatus.Expired, ExecutionType.Expired),
            _ => fullyFilled
                ? (OrderStatus.Filled, ExecutionType.New)
                : (OrderStatus.Canceled, ExecutionType.Canceled)
        };
}
