/*
 * Builds the action payloads sent to the exchange as nested HyperliquidMap chains with short wire
 * keys, and parses its JSON replies. It makes no network calls. An order starts as a type from
 * LimitType or TriggerType, goes into OrderWire, and is then wrapped by Order or Modify. Both
 * parsers rely on TryGetStatuses to reach response.data.statuses, and they return an empty list
 * when that path is missing.
 */
using System.Text.Json;
using TradeSystem.Services.Hyperliquid.Common.Private;

namespace TradeSystem.Services.Hyperliquid.Common.Trading;

/// <summary>Builders + parsers del wire de órdenes <c>/exchange</c>. Sin red.</summary>
public static class HyperliquidOrderActions
{
    /// <summary>
    /// Values for the grouping argument of Order, which defaults to GroupingNone.
    /// </summary>
    public const string GroupingNone = "na";
    public const string GroupingPositionTpsl = "positionTpsl";
    public const string GroupingNormalTpsl = "normalTpsl";

    /// <summary>Tipo GTC/IOC/ALO.</summary>
    public static HyperliquidMap LimitType(string tif) =>
        new HyperliquidMap().With("limit", new HyperliquidMap().With("tif", tif));

    /// <summary>Tipo trigger (SL/TP market).</summary>
    public static HyperliquidMap TriggerType(bool isMarket, string triggerPx, string tpsl) =>
        new HyperliquidMap().With("trigger", new HyperliquidMap()
            .With("isMarket", isMarket)
            .With("triggerPx", triggerPx)
            .With("tpsl", tpsl));

    /// <summary>Orden individual. cloid omitido → no se envía la clave "c".</summary>
    public static HyperliquidMap OrderWire(int asset, bool isBuy, string px, string sz, bool reduceOnly, HyperliquidMap type, string? cloid)
    {
        var wire = new HyperliquidMap()
            .With("a", asset).With("b", isBuy).With("p", px).With("s", sz).With("r", reduceOnly).With("t", type);
        // A null or empty cloid leaves out the "c" key entirely rather than sending an empty
        // value.
        if (!string.IsNullOrEmpty(cloid)) wire.With("c", cloid!);
        return wire;
    }

    /// <summary>
    /// The single wire goes into a one-element "orders" list, so the reply still carries a statuses
    /// array.
    /// </summary>
    public static HyperliquidMap Order(HyperliquidMap orderWire, string grouping = GroupingNone) =>
        new HyperliquidMap().With("type", "order").With("orders", new List<object?> { orderWire }).With("grouping", grouping);

    /// <summary>
    /// Cancel by oid uses the short keys "a" and "o", while CancelByCloid below uses the full names
    /// "asset" and "cloid".
    /// </summary>
    public static HyperliquidMap Cancel(int asset, long oid) =>
        new HyperliquidMap().With("type", "cancel")
            .With("cancels", new List<object?> { new HyperliquidMap().With("a", asset).With("o", oid) });

    /// <summary>Cancelar por cloid.</summary>
    public static HyperliquidMap CancelByCloid(int asset, string cloid) =>
        new HyperliquidMap().With("type", "cancelByCloid")
            .With("cancels", new List<object?> { new HyperliquidMap().With("asset", asset).With("cloid", cloid) });

    /// <summary>Modifica una orden existente por oid.</summary>
    public static HyperliquidMap Modify(long oid, HyperliquidMap orderWire) =>
        new HyperliquidMap().With("type", "modify").With("oid", oid).With("order", orderWire);

    /// <summary>Cambia el apalancamiento de un asset. isCross: cross/isolated.</summary>
    public static HyperliquidMap UpdateLeverage(int asset, bool isCross, int leverage) =>
        new HyperliquidMap().With("type", "updateLeverage")
            .With("asset", asset).With("isCross", isCross).With("leverage", leverage);

    public static HyperliquidMap Noop() => new HyperliquidMap().With("type", "noop");

    /// <summary>Parsea statuses de respuesta de Order (resting/filled/error/niveles batch).</summary>
    public static IReadOnlyList<HyperliquidOrderResult> ParseOrderStatuses(JsonElement root)
    {
        var results = new List<HyperliquidOrderResult>();
        // A malformed or unexpected reply gives an empty list instead of throwing, so callers
        // cannot tell it apart from a reply with no statuses.
        if (!TryGetStatuses(root, out var statuses)) return results;
        foreach (var st in statuses.EnumerateArray())
        {
            // A bare string status becomes the status name, with zero oid, size and price and no
            // error.
            if (st.ValueKind == JsonValueKind.String)
            {
                results.Add(new HyperliquidOrderResult(st.GetString() ?? "", 0, 0, 0, null));
                continue;
            }
            // Numbers, arrays and nulls are skipped, so the result can be shorter than the
            // statuses array.
            if (st.ValueKind != JsonValueKind.Object) continue;
            // A JSON null message is recorded as the text "error".
            if (st.TryGetProperty("error", out var err)) { results.Add(new HyperliquidOrderResult("error", 0, 0, 0, err.GetString() ?? "error")); continue; }
            // Only the first property is read, and its name becomes the status. For example,
            // {"filled":{"oid":5,"totalSz":"1.5","avgPx":"100"}} gives ("filled", 5, 1.5, 100,
            // null). An empty object adds nothing.
            foreach (var kv in st.EnumerateObject())
            {
                var body = kv.Value;
                long oid = body.ValueKind == JsonValueKind.Object ? HyperliquidJson.ReadInt64(body, "oid") : 0;
                results.Add(new HyperliquidOrderResult(kv.Name, oid,
                    body.ValueKind == JsonValueKind.Object ? HyperliquidJson.ReadDecimal(body, "totalSz") ?? 0 : 0,
                    body.ValueKind == JsonValueKind.Object ? HyperliquidJson.ReadDecimal(body, "avgPx") ?? 0 : 0,
                    null));
                break;
            }
        }
        return results;
    }

    /// <summary>Parsea statuses de Cancel/CancelByCloid (string "success" o {"error": ...}).</summary>
    public static IReadOnlyList<string> ParseCancelStatuses(JsonElement root)
    {
        var results = new List<string>();
        if (!TryGetStatuses(root, out var statuses)) return results;
        foreach (var st in statuses.EnumerateArray())
        {
            // Unlike the order parser, this keeps one entry for every element. Strings are kept as
            // they are, error objects become "error:" plus the message, and anything else is kept
            // as raw JSON text.
            if (st.ValueKind == JsonValueKind.String) results.Add(st.GetString() ?? "");
            else if (st.ValueKind == JsonValueKind.Object && st.TryGetProperty("error", out var e)) results.Add("error:" + (e.GetString() ?? ""));
            else results.Add(st.GetRawText());
        }
        return results;
    }

    private static bool TryGetStatuses(JsonElement root, out JsonElement statuses)
    {
        // This assignment is needed because the && chain can stop before any TryGetProperty
        // assigns the out value.
        statuses = default;
        // The statuses value is only meaningful when this returns true, which requires an object
        // at every level and an array at the end.
        return root.ValueKind == JsonValueKind.Object
               && root.TryGetProperty("response", out var resp)
               && resp.ValueKind == JsonValueKind.Object
               && resp.TryGetProperty("data", out var data)
               && data.ValueKind == JsonValueKind.Object
               && data.TryGetProperty("statuses", out statuses)
               && statuses.ValueKind == JsonValueKind.Array;
    }
}
