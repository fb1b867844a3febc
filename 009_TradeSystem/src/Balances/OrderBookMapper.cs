/*
 * Converts price/quantity string pairs into OrderBookLevel values in input order. Any pair that is
 * too short or fails to parse is silently dropped, so the result can be shorter than the input.
 */
using System.Globalization;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace Balances;

/// <summary>Bitget 호가 레벨 배열을 <see cref="OrderBookLevel"/> 리스트로 변환.</summary>
internal static class OrderBookMapper
{
    public static IReadOnlyList<OrderBookLevel> MapOrderBookLevels(List<List<string>>? levels)
    {
        // Null and empty input both return the shared empty array, with no allocation.
        if (levels == null || levels.Count == 0)
            return Array.Empty<OrderBookLevel>();

        var result = new List<OrderBookLevel>(levels.Count);
        foreach (var level in levels)
        {
            if (level == null || level.Count < 2)
                continue;
            // Only the first two elements are read; extra elements in a level are ignored.
            if (!TryParseDecimal(level[0], out var price) || !TryParseDecimal(level[1], out var qty))
                continue;
            result.Add(new OrderBookLevel(new Price(price), new Quantity(qty)));
        }
        return result;
    }

    private static bool TryParseDecimal(string? value, out decimal result)
    {
        result = 0m;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        return decimal.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }
}
