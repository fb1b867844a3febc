using System.Globalization;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// Перевод десятичных значений в строковый вид, который ждёт Hyperliquid.
/// Числа передаются строками без потери точности.
/// </summary>
public static class HyperliquidWire
{
    /// <summary>
    /// Keeps up to 16 decimals and drops trailing zeros, so 1.2300m gives "1.23". Tiny negatives
    /// that round to zero print "-0", which is mapped to "0".
    /// </summary>
    public static string Decimal(decimal value) =>
        value == 0m ? "0" : value.ToString("0.################", CultureInfo.InvariantCulture) switch
        {
            "-0" => "0",
            string s => s
        };
}
