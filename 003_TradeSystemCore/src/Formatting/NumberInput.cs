using System.Globalization;

namespace TradeSystem.Core.Formatting;

/// <summary>
/// Tolerant user-input parser for the threshold boxes: accepts ','/'.' as the decimal
/// separator and spaces/'_' as group separators, always returns a full-precision
/// <see cref="decimal"/>, never rounds or abbreviates input.
/// </summary>
public static class NumberInput
{
    public static bool TryParse(string? text, out decimal value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Commas become dots after the spaces are removed, so "1 234,5" parses as 1234.5. A comma
        // can never act as a group separator.
        var normalized = text
            .Replace(" ", string.Empty)
            .Replace("_", string.Empty)
            .Replace("\u00A0", string.Empty)
            .Replace(',', '.');
        // Rejects input with two or more separators, such as "1.234,5", so it is not misread.
        if (normalized.Count(c => c == '.') > 1)
            return false;

        // Signs are not allowed, so negative input fails to parse.
        return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }
}
