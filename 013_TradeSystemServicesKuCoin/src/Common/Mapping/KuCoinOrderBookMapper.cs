using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.KuCoin.Common.Mapping;

/// <summary>
/// Единый парсер котировок для REST snapshot'a, так и для diff-событий;
/// разница между спотом и фьючерсом (по JSON) отсутствует
/// </summary>
internal static class KuCoinOrderBookMapper
{
    /// <summary>Котировки в формате <c>[["Price","Quantity"],[...]]</c> и может быть пустым или нулевым объёмом</summary>
    public static IReadOnlyList<OrderBookLevel> ParseLevels(JsonElement levelsEl)
    {
        if (levelsEl.ValueKind != JsonValueKind.Array)
        {
            // Anything that is not an array, for example null or a missing side, gives an empty
            // list instead of an error.
            return Array.Empty<OrderBookLevel>();
        }

        var arrayLength = levelsEl.GetArrayLength();

        if (arrayLength == 0)
        {
            return Array.Empty<OrderBookLevel>();
        }

        var levels = new List<OrderBookLevel>(arrayLength);

        foreach (var level in levelsEl.EnumerateArray())
        {
            // Malformed levels are skipped one by one; a zero quantity is kept, because a diff
            // uses it to remove a level.
            if (level.ValueKind != JsonValueKind.Array
                || level.GetArrayLength() < 2
                || !KuCoinJson.TryReadDecimal(level[0], out var price)
                || !KuCoinJson.TryReadDecimal(level[1], out var qty))
            {
                continue;
            }

            levels.Add(new OrderBookLevel(new Price(price), new Quantity(qty)));
        }

        return levels;
    }
}
