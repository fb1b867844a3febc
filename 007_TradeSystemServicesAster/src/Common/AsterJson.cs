/*
 * Lenient, culture-invariant readers that turn Aster JSON values into numbers, strings and
 * order-book levels. TryParseDecimal is the base that the decimal readers, order-book parsing and
 * step-size helper build on. The Read* accessors return 0, null or a fallback instead of throwing
 * when the element is not an object, the property is missing or its value has the wrong kind.
 */
namespace TradeSystem.Services.Aster.Common;

using System.Globalization;
using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

/// <summary>Shared JSON/number helpers for Aster connector services (invariant-culture, tolerant parsing).</summary>
internal static class AsterJson
{
    /// <summary>
    /// Accepts a sign, an exponent and thousands separators, with '.' as the decimal point:
    /// "1,234.5" gives 1234.5 and "1e-3" gives 0.001; null or blank gives false and 0.
    /// </summary>
    public static bool TryParseDecimal(string? value, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        return decimal.TryParse(
            value,
            NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out result);
    }

    /// <summary>
    /// A failed parse and a real zero both return 0.
    /// </summary>
    public static decimal ParseDecimal(string? value)
    {
        TryParseDecimal(value, out var result);
        return result;
    }

    /// <summary>
    /// Null for zero, negative or unparsable input.
    /// </summary>
    public static decimal? PositiveDecimal(string? value)
        => TryParseDecimal(value, out var result) && result > 0 ? result : null;

    /// <summary>
    /// Numbers may come as JSON strings or JSON numbers; other kinds, and numbers outside decimal
    /// range, give false.
    /// </summary>
    public static bool TryReadDecimal(JsonElement element, out decimal value)
    {
        value = 0;
        return element.ValueKind switch
        {
            JsonValueKind.String => TryParseDecimal(element.GetString(), out value),
            JsonValueKind.Number => element.TryGetDecimal(out value),
            _ => false,
        };
    }

    /// <summary>
    /// A JSON number with a fraction, such as 1.5, is not an Int64 and gives false.
    /// </summary>
    public static bool TryReadInt64(JsonElement element, out long value)
    {
        value = 0;
        return element.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value),
            JsonValueKind.Number => element.TryGetInt64(out value),
            _ => false,
        };
    }

    /// <summary>Parses Aster's [[price, quantity], ...] level arrays.</summary>
    public static IReadOnlyList<OrderBookLevel> ParseOrderBookLevels(List<List<string>>? levels)
    {
        if (levels == null || levels.Count == 0)
        {
            return [];
        }

        var result = new List<OrderBookLevel>(levels.Count);
        foreach (var level in levels)
        {
            // Rows with fewer than two entries are skipped; entries after the second are ignored.
            if (level is not { Count: >= 2 })
            {
                continue;
            }

            // A row whose price or quantity does not parse is dropped rather than failing the
            // whole list.
            if (TryParseDecimal(level[0], out var price) && TryParseDecimal(level[1], out var quantity))
            {
                result.Add(new OrderBookLevel(new Price(price), new Quantity(quantity)));
            }
        }

        return result;
    }

    /// <summary>Returns the number of decimal places implied by Aster's filter.stepSize (e.g. "0.00100" → 3). Falls back to <paramref name="fallback"/>.</summary>
    public static int PrecisionFromStepSize(string? stepSize, int fallback)
    {
        if (string.IsNullOrEmpty(stepSize) || !TryParseDecimal(stepSize, out var step) || step <= 0)
        {
            return fallback;
        }

        // Digits after the point are counted once trailing zeros are gone: "0.0500" trims to
        // "0.05", point at index 1, length 4, so 4-1-1 = 2; "10" trims to "1" with no point and
        // gives 0.
        var trimmed = stepSize.TrimEnd('0');
        var decimalIndex = trimmed.IndexOf('.');
        return decimalIndex < 0 ? 0 : trimmed.Length - decimalIndex - 1;
    }

    public static string? ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var prop) &&
           prop.ValueKind == JsonValueKind.String
               ? prop.GetString()
               : null;

    /// <summary>
    /// Missing, mistyped or unparsable values read as 0, the same as a real zero.
    /// </summary>
    public static decimal ReadDecimal(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var prop) &&
           TryReadDecimal(prop, out var value)
               ? value
               : 0;

    public static long ReadInt64(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var prop) &&
           TryReadInt64(prop, out var value)
               ? value
               : 0;

    public static bool ReadBool(JsonElement element, string name, bool fallback = false)
    {
        // JSON null, numbers and absent properties yield fallback; strings "true" and "false" are
        // accepted in any letter case through bool.TryParse.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var prop))
        {
            return fallback;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(prop.GetString(), out var b) ? b : fallback,
            _ => fallback,
        };
    }
}
