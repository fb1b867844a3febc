using System.Globalization;
using System.Text.Json;

namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>
/// Чтение полей ответов Hyperliquid. Числа приходят то строками ("0.123"), то числами JSON;
/// оба вида читаются. Отсутствующее или нечитаемое поле — null (или fallback), а не исключение.
/// </summary>
public static class HyperliquidJson
{
    /// <summary>Десятичное из строки или числа; null, если поля нет или оно не число.</summary>
    public static decimal? ReadDecimal(JsonElement element, string name)
    {
        if (!TryGet(element, name, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDecimal(out var d) => d,
            JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => null
        };
    }

    /// <summary>Строка; у числа — его текст; иначе null.</summary>
    public static string? ReadString(JsonElement element, string name)
    {
        if (!TryGet(element, name, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
    }

    /// <summary>Логическое; строка "true" тоже считается; всё прочее — false.</summary>
    public static bool ReadBool(JsonElement element, string name)
    {
        if (!TryGet(element, name, out var value))
            return false;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var b) && b,
            _ => false
        };
    }

    /// <summary>Целое (число или строка с числом); иначе <paramref name="fallback"/>.</summary>
    public static long ReadInt64(JsonElement element, string name, long fallback = 0)
    {
        if (!TryGet(element, name, out var value))
            return fallback;

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt64(out var l) => l,
            JsonValueKind.Number when value.TryGetDecimal(out var d) => (long)d,
            JsonValueKind.String when long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
            _ => fallback
        };
    }

    /// <summary>Целое 32 бита (число или строка с числом); иначе <paramref name="fallback"/>.</summary>
    public static int ReadInt32(JsonElement element, string name, int fallback = 0)
    {
        var value = ReadInt64(element, name, fallback);
        return value is >= int.MinValue and <= int.MaxValue ? (int)value : fallback;
    }

    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out value)
               && value.ValueKind != JsonValueKind.Null;
    }
}
