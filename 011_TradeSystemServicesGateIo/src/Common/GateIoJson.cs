/*
 * Reads numbers, timestamps, strings and flags from Gate.io JSON without throwing on a missing or
 * wrongly typed field, and accepts both JSON numbers and numeric strings. The Try* methods parse
 * one element. The Read* methods first look the name up on an object, then report failure or
 * return 0, null, false or a fallback when the parent is not an object or the field is absent.
 * Timestamps in any unit are scaled to milliseconds by magnitude, and PrecisionFromStepSize turns
 * a step size into a number of decimals.
 */
using System.Globalization;
using System.Text.Json;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Разбор JSON-ответов Gate.io v4: ответы без конверта (объект или массив), ошибки —
/// <c>{ "label", "message" }</c>. Числа нередко приходят строками; времена — Unix секунды,
/// миллисекунды (поля <c>*_ms</c>, иногда дробные строки вида "1700000000000.123").
/// </summary>
public static class GateIoJson
{
    /// <summary>
    /// Strings are parsed with the invariant culture and may carry an exponent or thousands
    /// separators, so "1,234.5" gives 1234.5 and "1e-5" gives 0.00001. Any other kind, such as null
    /// or an object, gives false and 0.
    /// </summary>
    public static bool TryReadDecimal(JsonElement element, out decimal result) =>
        element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetDecimal(out result),
            JsonValueKind.String => decimal.TryParse(element.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result),
            _ => Set(out result, 0m, false)
        };

    /// <summary>
    /// An exact integer is tried first. If that fails, the value is read as a decimal, so inputs
    /// such as "1700000000000.123" or 12.9 still succeed.
    /// </summary>
    public static bool TryReadInt64(JsonElement element, out long result)
    {
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out result))
            return true;
        if (element.ValueKind == JsonValueKind.String && long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            return true;
        // Дробное значение: усекаем до целого.
        if (TryReadDecimal(element, out var asDecimal))
        {
            // Truncate drops the fraction toward zero: 12.9 gives 12 and -12.9 gives -12. A
            // decimal outside the long range makes this cast throw OverflowException.
            result = (long)decimal.Truncate(asDecimal);
            return true;
        }
        result = 0;
        return false;
    }

    public static bool TryReadUnixMs(JsonElement element, out long ms)
    {
        // Zero and negative values count as absent, so 0 never turns into a 1970 timestamp.
        if (!TryReadInt64(element, out var value) || value <= 0)
        {
            ms = 0;
            return false;
        }

        ms = ToUnixMs(value);
        return true;
    }

    /// <summary>Нормализация метки времени к мс: секунды/мс/мкс/нс по порядку величины.</summary>
    public static long ToUnixMs(long value)
    {
        // The unit is chosen by magnitude. 1700000000 is taken as seconds and gives 1700000000000.
        // 1700000000000 is already milliseconds and is kept. 1700000000000000 is taken as
        // microseconds and gives 1700000000000.
        if (value < 100_000_000_000L)        // секунды
            return value * 1000L;
        if (value < 100_000_000_000_000L)    // мс
            return value;
        if (value < 100_000_000_000_000_000L) // мкс
            return value / 1000L;
        // Values from 1e17 up are taken as nanoseconds, so 1700000000000000000 gives
        // 1700000000000.
        return value / 1_000_000L;           // нс
    }

    public static bool ReadDecimal(JsonElement parent, string name, out decimal value)
    {
        if (parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var child) &&
            TryReadDecimal(child, out value))
            return true;
        value = 0;
        return false;
    }

    /// <summary>
    /// A missing or unparsable field becomes 0 and cannot be told apart from a real zero. Use
    /// ReadDecimal when that difference matters.
    /// </summary>
    public static decimal ReadDecimalOrDefault(JsonElement parent, string name) =>
        ReadDecimal(parent, name, out var value) ? value : 0m;

    /// <summary>Число из поля только когда оно строго больше нуля: отсутствующее/битое поле и
    /// нулевое или отрицательное значение дают null (вызывающий подставляет свой fallback).</summary>
    public static decimal? PositiveDecimal(JsonElement parent, string name) =>
        ReadDecimal(parent, name, out var value) && value > 0 ? value : null;

    /// <summary>
    /// Same lookup as ReadDecimal, but it goes through TryReadInt64, so a fractional value is
    /// truncated rather than rejected.
    /// </summary>
    public static bool ReadInt64(JsonElement parent, string name, out long value)
    {
        if (parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var child) &&
            TryReadInt64(child, out value))
            return true;
        value = 0;
        return false;
    }

    /// <summary>Целое из поля; отсутствующее или нечисловое поле даёт <paramref name="fallback"/>.</summary>
    public static int ReadInt(JsonElement parent, string name, int fallback) =>
        ReadInt64(parent, name, out var value) && value is >= int.MinValue and <= int.MaxValue ? (int)value : fallback;

    public static bool ReadUnixMs(JsonElement parent, string name, out long ms)
    {
        if (parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var child) &&
            TryReadUnixMs(child, out ms))
            return true;
        ms = 0;
        return false;
    }

    public static string? ReadString(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var child))
            return null;
        // A number comes back as its raw JSON text, so 123.40 stays "123.40". Booleans, null,
        // arrays and objects give null.
        return child.ValueKind switch
        {
            JsonValueKind.String => child.GetString(),
            JsonValueKind.Number => child.GetRawText(),
            _ => null
        };
    }

    public static bool ReadBool(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var child))
            return false;
        // A string counts as true only if it is "true" in any letter case. A number counts as true
        // only if it fits an int and is not zero, so 1 is true but 1.5 and 3000000000 are false.
        return child.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => string.Equals(child.GetString(), "true", StringComparison.OrdinalIgnoreCase),
            JsonValueKind.Number => child.TryGetInt32(out var i) && i != 0,
            _ => false
        };
    }

    /// <summary>
    /// Lets a switch-expression arm assign the out parameter and return a result in one expression.
    /// </summary>
    private static bool Set(out decimal result, decimal value, bool ok)
    {
        result = value;
        return ok;
    }

    /// <summary>
    /// Количество знаков для stepSize вида "0.001", "1e-5" или целочисленного "1".
    /// При нераспознанном формате возвращает <paramref name="fallback"/>.
    /// </summary>
    public static int PrecisionFromStepSize(string? stepSize, int fallback)
    {
        if (string.IsNullOrEmpty(stepSize))
            return fallback;
        var s = stepSize.Trim();
        // Exponent form: "1e-5" gives 5. A zero, positive or unparsable exponent, such as "1e2",
        // gives fallback.
        var exponent = s.IndexOfAny(new[] { 'e', 'E' });
        if (exponent >= 0)
        {
            if (!int.TryParse(s[(exponent + 1)..], out var e) || e >= 0)
                return fallback;
            return -e;
        }
        var dot = s.IndexOf('.');
        // An integer step such as "1" or "10" has no decimals.
        if (dot < 0)
            return 0;
        // Trailing zeros are removed before counting. "0.001" gives 5-1-1=3, "0.0100" becomes
        // "0.01" and gives 2, and "1.0" becomes "1." and gives 0.
        return s.TrimEnd('0').Length - dot - 1;
    }
}
