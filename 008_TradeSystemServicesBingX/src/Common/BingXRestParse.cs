using System.Globalization;
using System.Text.Json;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Разбор полей REST-ответов BingX: числа приходят то строкой, то числом; чтение в инвариантной культуре.
/// </summary>
internal static class BingXRestParse
{
    /// <summary>
    /// Целое поле объекта; отсутствующее или нечитаемое значение даёт <paramref name="defaultValue"/>.
    /// </summary>
    public static int ReadInt(JsonElement element, string name, int defaultValue)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var prop))
            return defaultValue;

        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(prop.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) => s,
            _ => defaultValue
        };
    }

    /// <summary>Поле int64 (например, время в мс); false — поля нет или оно нечитаемо.</summary>
    public static bool ReadInt64(JsonElement element, string name, out long value)
    {
        value = 0;
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var prop)
               && BingXWsCodec.TryReadInt64(prop, out value);
    }

    /// <summary>Строковое поле; не строка или нет поля — null.</summary>
    public static string? ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var prop) &&
           prop.ValueKind == JsonValueKind.String
               ? prop.GetString()
               : null;

    /// <summary>Число как текст: строка как есть, число — его исходная запись; иначе null.</summary>
    public static string? NumericString(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetRawText(),
        _ => null
    };

    /// <summary>Положительное десятичное поле; ноль, отрицательное или нечитаемое — null.</summary>
    public static decimal? PositiveDecimal(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var prop) &&
           BingXWsCodec.TryReadDecimal(prop, out var value) &&
           value > 0
               ? value
               : null;

    /// <summary>Число знаков после запятой по шагу ("0.001" → 3, "1" → 0); нечитаемый шаг — <paramref name="fallback"/>.</summary>
    public static int PrecisionFromStepSize(string? stepSize, int fallback)
    {
        if (string.IsNullOrEmpty(stepSize) ||
            !decimal.TryParse(stepSize, NumberStyles.Float, CultureInfo.InvariantCulture, out var step) ||
            step <= 0)
        {
            return fallback;
        }

        // Scale of the normalized value: 0.00100 and 0.001 both give 3.
        var normalized = step / 1.000000000000000000000000000000000m;
        return (decimal.GetBits(normalized)[3] >> 16) & 0x7F;
    }
}
