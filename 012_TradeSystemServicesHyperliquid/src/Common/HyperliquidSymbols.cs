namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>Хелперы именования инструментов Hyperliquid.</summary>
internal static class HyperliquidSymbols
{
    /// <summary>
    /// Внутреннее имя инструмента в виде <c>{Base}{Quote}</c> (например, BTCUSDC).
    /// </summary>
    public static string Build(string baseAsset, string quoteAsset) => baseAsset + quoteAsset;

    /// <summary>
    /// Число знаков цены для инструмента: не больше <c>maxPriceDecimals − szDecimals</c> и не больше,
    /// чем допускают 5 значащих цифр для опорной цены. Без опорной цены — только первое ограничение.
    /// </summary>
    public static int PricePrecision(int szDecimals, int maxPriceDecimals, decimal? referencePrice)
    {
        // This limit comes from the decimal counts alone. For example, maxPriceDecimals 6 and
        // szDecimals 2 give 4. The result never goes below 0.
        var floor = Math.Max(0, maxPriceDecimals - szDecimals);
        // A missing, zero or negative reference price skips the significant-digit limit.
        if (referencePrice is not { } price || price <= 0)
        {
            return floor;
        }

        // Порядок: для цен ≥ 1 — число цифр целой части; для цен < 1 — минус число нулей после запятой.
        int order;
        if (price >= 1)
        {
            order = 0;
            // Example: 123.45 gives order 3, so 5 − 3 = 2 decimals are allowed.
            while (price >= 1)
            {
                price /= 10;
                order++;
            }
        }
        else
        {
            order = 0;
            // Example: 0.0012 gives order −2, so 7 decimals are allowed. The minimum with the
            // first limit then applies.
            while (price < 0.1m)
            {
                price *= 10;
                order--;
            }
        }

        var byValue = Math.Max(0, 5 - order);
        return Math.Min(floor, byValue);
    }
}
