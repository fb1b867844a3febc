/*
 * Reads one side of a BingX order book into a list of price and quantity levels. ParseLevels
 * checks the JSON kind, sends arrays to ParseArray and objects to ParseMap, and returns an empty
 * list for anything else. Both parsers keep the input order, and neither sorts nor merges equal
 * prices.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using System.Text.Json;

namespace TradeSystem.Services.BingX.Common.Mapping;

/// <summary>Парсит <c>bids</c>/<c>asks</c> BingX depth20, принимая оба варианта формата: массив <c>[[price, qty], ...]</c> и объект <c>{"price": qty, ...}</c>.</summary>
internal static class BingXOrderBookMapper
{
    public static IReadOnlyList<OrderBookLevel> ParseLevels(JsonElement levelsEl)
    {
        if (levelsEl.ValueKind == JsonValueKind.Array) return ParseArray(levelsEl);
        if (levelsEl.ValueKind == JsonValueKind.Object) return ParseMap(levelsEl);
        return [];
    }

    private static IReadOnlyList<OrderBookLevel> ParseArray(JsonElement arrayEl)
    {
        var len = arrayEl.GetArrayLength();
        // An empty array returns early without allocating a list.
        if (len == 0) return [];

        var levels = new List<OrderBookLevel>(len);
        foreach (var pair in arrayEl.EnumerateArray())
        {
            // Entries that are not arrays of at least two elements are skipped; elements after the
            // second are ignored.
            if (pair.ValueKind != JsonValueKind.Array || pair.GetArrayLength() < 2) continue;
            if (!BingXWsCodec.TryReadDecimal(pair[0], out var p)) continue;
            if (!BingXWsCodec.TryReadDecimal(pair[1], out var q)) continue;
            levels.Add(new OrderBookLevel(new Price(p), new Quantity(q)));
        }

        return levels;
    }

    private static IReadOnlyList<OrderBookLevel> ParseMap(JsonElement mapEl)
    {
        var levels = new List<OrderBookLevel>();
        foreach (var prop in mapEl.EnumerateObject())
        {
            // The price is the key text, read in invariant culture with thousands separators
            // allowed, so "1,234.5" gives 1234.5. Keys that fail to parse are skipped.
            if (!decimal.TryParse(prop.Name, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var p)) continue;
            if (!BingXWsCodec.TryReadDecimal(prop.Value, out var q)) continue;
            levels.Add(new OrderBookLevel(new Price(p), new Quantity(q)));
        }

        return levels;
    }
}
