using System.Globalization;
using System.Text.Json;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin.Common.Trading;

/// <summary>
/// Размер в контрактах с усечением вниз и форматирование чисел для тел запросов KuCoin.
/// </summary>
internal static class KuCoinTradingMath
{
    /// <summary> Усечение вниз до <paramref name="precision"/> знаков; при <c>precision &lt;= 0</c> — до целого. </summary>
    public static decimal TruncateToStepSize(decimal value, int precision)
    {
        if (precision <= 0)
            return Math.Truncate(value);
        decimal scale = (decimal)Math.Pow(10, precision);
        return Math.Truncate(value * scale) / scale;
    }

    /// <summary> Базовый объём в контрактах: делится на размер контракта (1, если не задан)
    /// и усекается до точности количества инструмента. </summary>
    public static decimal ToContracts(decimal baseQuantity, Instrument instrument)
    {
        var multiplier = instrument.ContractSize > 0 ? instrument.ContractSize : 1m;
        return TruncateToStepSize(baseQuantity / multiplier, instrument.QuantityPrecision);
    }

    /// <summary> Число в тексте тела запроса: без хвостовых нулей, в инвариантной культуре. </summary>
    public static string FormatDecimal(decimal value) =>
        value.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary> Цена в формате <see cref="FormatDecimal"/>. </summary>
    public static string Price(decimal price) => FormatDecimal(price);

    /// <summary> Тело запроса в JSON. </summary>
    public static string ToJson(IReadOnlyDictionary<string, object> body) =>
        JsonSerializer.Serialize(body);
}
