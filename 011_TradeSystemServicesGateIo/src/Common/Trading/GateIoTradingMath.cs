using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo.Common.Trading;

/// <summary>
/// Размер в контрактах с усечением вниз и форматирование чисел для запросов шлюза.
/// </summary>
internal static class GateIoTradingMath
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary> Усечение вниз до <paramref name="precision"/> знаков после запятой;
    /// при <c>precision &lt;= 0</c> — до целого. </summary>
    public static decimal TruncateToStepSize(decimal value, int precision)
    {
        // A precision of zero or below truncates to an integer, for example 12.9 becomes 12.
        if (precision <= 0)
            return Math.Truncate(value);
        // Math.Pow works in double, but powers of ten up to 28 convert to decimal exactly; a
        // larger precision would overflow the decimal.
        decimal scale = (decimal)Math.Pow(10, precision);
        // Truncate rounds toward zero, so 1.239 at precision 2 becomes 1.23 and -1.239 becomes
        // -1.23.
        return Math.Truncate(value * scale) / scale;
    }

    /// <summary> Базовый объём в контрактах: делится на размер контракта (1, если не задан)
    /// и усекается до точности количества инструмента. </summary>
    public static decimal ToContracts(decimal baseQuantity, Instrument instrument)
    {
        // A contract size of zero or below falls back to 1, which also prevents a division by
        // zero.
        var multiplier = instrument.ContractSize > 0 ? instrument.ContractSize : 1m;
        // For example, 0.0157 base units with a contract size of 0.001 gives 15.7, which truncates
        // to 15 contracts at precision 0.
        return TruncateToStepSize(baseQuantity / multiplier, instrument.QuantityPrecision);
    }

    /// <summary> Число в тексте тела запроса: без хвостовых нулей, в инвариантной культуре. </summary>
    public static string FormatDecimal(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary> Размер для поля <c>size</c> со знаком стороны: отрицательный — продажа. </summary>
    public static string FormatSignedSize(decimal contracts, bool isSell) =>
        FormatDecimal(SignedSize(contracts, isSell));

    /// <summary> То же, что <see cref="FormatSignedSize"/>, но числом. </summary>
    public static decimal SignedSize(decimal contracts, bool isSell) =>
        isSell ? -Math.Abs(contracts) : Math.Abs(contracts);

    /// <summary> Цена в формате <see cref="FormatDecimal"/>. </summary>
    public static string Price(decimal price) => FormatDecimal(price);

    /// <summary> Тело запроса в JSON без null-полей. </summary>
    public static string ToJson(IReadOnlyDictionary<string, object?> body) =>
        JsonSerializer.Serialize(body, JsonOptions);

    /// <summary> id из ответа шлюза; 0 — ответ без id. </summary>
    public static long ReadId(JsonElement element) =>
        GateIoJson.ReadInt64(element, "id", out var id) ? id : 0L;
}
