/*
 * Converts a BingX trade message into a list of Trade records. Map accepts "data" as an array or
 * as a single object, and MapItem turns each object into a Trade or drops it. ReadBool interprets
 * the maker flag, and DedupWithinBatch removes repeats before the list is returned. A root without
 * "data" gives an empty list, while invalid JSON throws from Parse.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using System.Text.Json;

namespace TradeSystem.Services.BingX.Common.Mapping;

/// <summary>Маппинг BingX <c>futures.trade</c> (и совместимого <c>trade.ETH-USDT</c>), REST <c>/openApi/swap/v2/quote/trades</c> и <c>/openApi/spot/v1/market/trades</c> в <see cref="Trade"/>.</summary>
internal static class BingXTradeMapper
{
    public static IReadOnlyList<Trade> Map(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("data", out var data))
            return [];

        var result = new List<Trade>();
        // Items that fail to map are dropped silently, so the result can be shorter than the input
        // array.
        if (data.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in data.EnumerateArray())
            {
                var trade = MapItem(item);
                if (trade is not null) result.Add(trade);
            }
        }
        else if (data.ValueKind == JsonValueKind.Object)
        {
            var trade = MapItem(data);
            if (trade is not null) result.Add(trade);
        }

        return DedupWithinBatch(result);
    }

    private static Trade? MapItem(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        // BingX: s — имя пары (например BTC-USDT), p — цена, q — объём, T — время (ms), m — сделка мейкер.
        if (!item.TryGetProperty("s", out var se) || se.ValueKind != JsonValueKind.String) return null;
        var symbol = se.GetString();
        if (string.IsNullOrEmpty(symbol)) return null;
        if (!item.TryGetProperty("p", out var pe) || !BingXWsCodec.TryReadDecimal(pe, out var price)) return null;
        if (!item.TryGetProperty("q", out var qe) || !BingXWsCodec.TryReadDecimal(qe, out var qty)) return null;
        if (!item.TryGetProperty("T", out var te) || !BingXWsCodec.TryReadInt64(te, out var ms)) return null;
        // A true "m" flag makes the trade Sell; anything else, including a missing flag, gives
        // Buy.
        var isSell = item.TryGetProperty("m", out var me) && ReadBool(me);
        var side = isSell ? TradeSide.Sell : TradeSide.Buy;
        // The millisecond timestamp keeps full precision; the last Trade argument is passed as 0.
        return new Trade(new Symbol(symbol), new Price(price), new Quantity(qty), DateTimeOffset.FromUnixTimeMilliseconds(ms), side, 0);
    }

    /// <summary>
    /// Accepts JSON booleans, the string "true" in any letter case, and a nonzero Int32. Other
    /// strings, numbers outside Int32 and any other kinds read as false.
    /// </summary>
    private static bool ReadBool(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => string.Equals(el.GetString(), "true", StringComparison.OrdinalIgnoreCase),
        JsonValueKind.Number => el.TryGetInt32(out var i) && i != 0,
        _ => false
    };

    private static IReadOnlyList<Trade> DedupWithinBatch(List<Trade> trades)
    {
        // Zero or one trade is returned as the same list, without a copy.
        if (trades.Count < 2) return trades;
        // The key is the time in ms, the price, the quantity and the side; the symbol is not part
        // of it. The first occurrence is kept and order is preserved, so two Buy trades at 100.5
        // for 0.2 in the same millisecond leave one.
        var seen = new HashSet<(long ms, decimal p, decimal q, TradeSide s)>();
        var output = new List<Trade>(trades.Count);
        foreach (var trade in trades)
        {
            var key = (trade.TradeTime.ToUnixTimeMilliseconds(), trade.Price.Value, trade.Quantity.Value, trade.Side);
            if (seen.Add(key)) output.Add(trade);
        }

        return output;
    }
}
