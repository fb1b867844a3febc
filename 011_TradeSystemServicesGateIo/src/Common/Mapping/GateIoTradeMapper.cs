/*
 * Maps Gate trade payloads, spot or futures and WebSocket or REST, into Trade objects. MapWs
 * parses raw text and unwraps its result property, while MapRest takes an element that is already
 * parsed. Both go through MapElement, which accepts an array or a single object and drops every
 * item MapItem rejects. The returned list is never null, and input it cannot use yields an empty
 * list.
 */
using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.GateIo.Common.Mapping;

internal static class GateIoTradeMapper
{
    public static IReadOnlyList<TradeSystem.Core.Market.Trade> MapWs(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A non-object root, or one without result, gives an empty list. Malformed JSON still
        // throws from Parse.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("result", out var resultEl))
        {
            return Array.Empty<TradeSystem.Core.Market.Trade>();
        }

        return MapElement(resultEl);
    }

    public static IReadOnlyList<TradeSystem.Core.Market.Trade> MapRest(JsonElement root)
    {
        return MapElement(root);
    }

    private static IReadOnlyList<TradeSystem.Core.Market.Trade> MapElement(JsonElement el)
    {
        var list = new List<TradeSystem.Core.Market.Trade>();
        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                var trd = MapItem(item);
                if (trd is not null)
                {
                    list.Add(trd);
                }
            }

            return list;
        }

        if (el.ValueKind == JsonValueKind.Object)
        {
            var one = MapItem(el);
            if (one is not null)
            {
                list.Add(one);
            }
        }

        return list;
    }

    private static TradeSystem.Core.Market.Trade? MapItem(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Trades flagged is_internal are left out of the output.
        if (GateIoJson.ReadBool(item, "is_internal"))
        {
            return null;
        }

        var symbol = GateIoJson.ReadString(item, "currency_pair") ?? GateIoJson.ReadString(item, "contract");
        if (string.IsNullOrEmpty(symbol))
        {
            return null;
        }

        if (!GateIoJson.ReadDecimal(item, "price", out var price))
        {
            return null;
        }

        decimal qty;
        TradeSide side;
        // Spot path: amount is used as the quantity as read. Any side other than "sell"
        // (case-insensitive), including a missing side, counts as Buy.
        if (GateIoJson.ReadDecimal(item, "amount", out var amtSigned))
        {
            qty = amtSigned;
            var sideStr = GateIoJson.ReadString(item, "side");
            // Спот: поле side уже Buy/Sell из API, не полагаемся на знак amount.
            side = string.Equals(sideStr, "sell", StringComparison.OrdinalIgnoreCase) ? TradeSide.Sell : TradeSide.Buy;
        }
        else if (GateIoJson.ReadDecimal(item, "size", out var size))
        {
            // Futures path: size is signed. Zero is rejected, and a negative size means Sell with
            // its absolute value, so -3 becomes Sell with quantity 3.
            if (size == 0m)
            {
                return null;
            }

            qty = Math.Abs(size);
            side = size < 0m ? TradeSide.Sell : TradeSide.Buy;
        }
        else
        {
            return null;
        }

        // create_time_ms is tried first, then create_time. Whichever reads supplies the value
        // passed to FromUnixTimeMilliseconds, and if neither reads the item is rejected.
        if (!GateIoJson.ReadUnixMs(item, "create_time_ms", out var ms) &&
            !GateIoJson.ReadUnixMs(item, "create_time", out ms))
        {
            return null;
        }

        // The return value is ignored, so a missing id does not reject the trade. id keeps
        // whatever ReadInt64 wrote to it.
        GateIoJson.ReadInt64(item, "id", out var id);

        return new TradeSystem.Core.Market.Trade(
            new Symbol(symbol),
            new Price(price),
            new Quantity(qty),
            DateTimeOffset.FromUnixTimeMilliseconds(ms),
            side,
            id);
    }
}
