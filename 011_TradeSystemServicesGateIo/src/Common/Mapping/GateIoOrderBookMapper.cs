/*
 * Converts a Gate JSON array of [price, size] pairs into order book levels. Any entry that is not
 * an array of at least two readable decimals is skipped, so the result can be shorter than the
 * input.
 */
using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.GateIo.Common.Mapping;

internal static class GateIoOrderBookMapper
{
    /// <summary>
    /// Пары <c>[price, size]</c> из массива Gate (цены в котировке, ёмкость в base для спота).
    /// </summary>
    public static IReadOnlyList<OrderBookLevel> ParseLevels(JsonElement levelsEl)
    {
        if (levelsEl.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<OrderBookLevel>();
        }

        var n = levelsEl.GetArrayLength();
        // Non-array or empty input returns a shared empty array, not a new list.
        if (n == 0)
        {
            return Array.Empty<OrderBookLevel>();
        }

        // The capacity n is only an upper bound. For [["1.5","2"],["x","3"]], if "x" does not read
        // as a decimal, one level is returned.
        var list = new List<OrderBookLevel>(n);
        foreach (var el in levelsEl.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() < 2)
            {
                continue;
            }

            if (!GateIoJson.TryReadDecimal(el[0], out var price) || !GateIoJson.TryReadDecimal(el[1], out var qty))
            {
                continue;
            }

            list.Add(new OrderBookLevel(new Price(price), new Quantity(qty)));
        }

        return list;
    }
}
