/*
 * Converts order book levels, given as lists of [price, size] strings, into OrderBookLevel values
 * in input order. A null or empty input yields an empty list. A level with fewer than two entries,
 * or whose price or size fails to parse, is dropped on its own rather than failing the whole book,
 * so the result can be shorter than the input.
 */
using System.Globalization;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace Bybit.Payloads;

/// <summary>
/// Converts Bybit orderbook level arrays ([price, size] pairs) to OrderBookLevel lists.
/// </summary>
internal static class OrderBookMapper
{
    public static IReadOnlyList<OrderBookLevel> ToOrderBookLevels(List<List<string>>? levels)
    {
        if (levels == null || levels.Count == 0)
            return [];

        var result = new List<OrderBookLevel>(levels.Count);
        foreach (var level in levels)
        {
            if (level == null || level.Count < 2)
                continue;

            if (TryParseDecimal(level[0], out var price) && TryParseDecimal(level[1], out var qty))
                result.Add(new OrderBookLevel(new Price(price), new Quantity(qty)));
        }

        return result;
    }

    private static bool TryParseDecimal(string? value, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        // Uses the invariant culture with thousands and exponent allowed, so "1,250.5" reads as
        // 1250.5 and "1e-4" as 0.0001 whatever the machine's locale.
        return decimal.TryParse(
            value,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out result);
    }
}
