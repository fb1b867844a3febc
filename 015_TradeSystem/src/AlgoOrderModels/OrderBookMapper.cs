using System;
using System.Collections.Generic;
using System.Globalization;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace AlgoOrderModels;

internal static class OrderBookMapper
{
    /// <summary>
    /// Разбирает массив уровней [цена, количество, ...] из сообщения books/books5/bbo-tbt
    /// </summary>
    /// <param name="levels">Уровни из OKX</param>
    /// <returns>Сформированный список уровней</returns>
    public static IReadOnlyList<OrderBookLevel> ToLevels(List<List<string>>? levels)
    {
        // Null and empty input share one empty array instead of allocating a new list.
        if (levels == null || levels.Count == 0)
        {
            return Array.Empty<OrderBookLevel>();
        }

        var result = new List<OrderBookLevel>(levels.Count);
        foreach (var pair in levels)
        {
            // Entries beyond price and quantity, if present, are ignored.
            if (pair == null || pair.Count < 2)
            {
                continue;
            }

            // Malformed levels are skipped rather than failing the whole side, so the result may
            // hold fewer levels than the input.
            if (!TryParseDecimal(pair[0], out var p) || !TryParseDecimal(pair[1], out var q))
            {
                continue;
            }

            // A zero quantity is kept as a level; removing it is left to the caller.
            result.Add(new OrderBookLevel(new Price(p), new Quantity(q)));
        }

        return result;
    }

    /// <summary>
    /// Парсит строку велечины с учетом разделителей.
    /// </summary>
    /// <param name="raw">Сырая строка.</param>
    /// <param name="value">Прочитанное значение.</param>
    /// <returns>Успешно или с ошибкой.</returns>
    private static bool TryParseDecimal(string raw, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = default;
            return false;
        }

        return decimal.TryParse(
            raw,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out value);
    }
}
