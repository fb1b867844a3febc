using TradeSystem.Core.UserData;
using TradeSystem.Services.Hyperliquid.Common.Private;

namespace TradeSystem.Services.Hyperliquid.Common.Trading;

/// <summary>
/// Арифметика размеров/цен Hyperliquid.
/// </summary>
public static class HyperliquidTradingMath
{
    /// <summary>Допустимый слиппедж IOC по умолчанию.</summary>
    public const decimal DefaultSlippage = 0.05m;

    /// <summary>Усекает количество до szDecimals (округление внутрь, чтобы не превысить баланс).</summary>
    public static decimal TruncateSize(decimal quantity, int szDecimals)
    {
        // A zero or negative quantity gives 0, so callers never send a negative size.
        if (quantity <= 0)
        {
            return 0m;
        }

        // A negative szDecimals is treated as 0, which means truncation to whole units.
        decimal factor = Pow10(Math.Max(0, szDecimals));
        // Truncation moves toward zero. For example, 1.23456 with szDecimals 3 gives 1.234.
        return Math.Truncate(quantity * factor) / factor;
    }

    /// <summary>
    /// Цена ордера биржи: ≤5 значащих цифр и не более (maxDecimals − szDecimals) знаков после
    /// запятой (maxDecimals — 8 на споте, 6 на перпе); buy округляется вниз, sell — вверх.
    /// Если округление дало ноль, возвращается исходная цена.
    /// </summary>
    public static decimal NormalizePrice(decimal price, OrderSide side, int szDecimals, bool isSpot)
    {
        if (price <= 0)
        {
            return 0m;
        }

        // Example: on a perp with szDecimals 2, up to 4 decimals are allowed. With szDecimals
        // above the cap, the limit is 0 decimals.
        int maxDecimals = Math.Max(0, (isSpot ? 8 : 6) - szDecimals);
        // This counts the digits before the point minus one. For example, 1234.567 gives 3, and
        // 0.0123 gives −2.
        int intDigits = (int)Math.Floor(Math.Log10((double)price));
        // This keeps 5 significant digits. For example, 1234.567 gives 1 decimal: a buy becomes
        // 1234.5 and a sell becomes 1234.6.
        int sigDecimals = Math.Max(0, 4 - intDigits);
        decimal factor = Pow10(Math.Min(maxDecimals, sigDecimals));

        decimal scaled = price * factor;
        // Buys round down and sells round up, so the limit price never becomes more aggressive
        // than requested.
        decimal rounded = (side == OrderSide.Buy ? Math.Floor(scaled) : Math.Ceiling(scaled)) / factor;
        // A tiny price can round to zero when maxDecimals is small. The raw price is returned
        // then, even though it is not normalized.
        return rounded > 0 ? rounded : price;
    }

    /// <summary>Цена со слиппеджем от опорной (buy — выше, sell — ниже), нормализованная <see cref="NormalizePrice"/>.</summary>
    public static decimal SlippagePrice(decimal reference, OrderSide side, int szDecimals, bool isSpot, decimal slippage = DefaultSlippage)
    {
        // Example: a reference of 100 with the default 0.05 gives 105 for a buy and 95 for a sell,
        // before normalization.
        decimal raw = side == OrderSide.Buy ? reference * (1m + slippage) : reference * (1m - slippage);
        return NormalizePrice(raw, side, szDecimals, isSpot);
    }

    /// <summary>
    /// Вид триггера по triggerPx относительно mid: buy ниже mid и sell выше mid — тейк-профит («tp»),
    /// иначе стоп-лосс («sl»). При отсутствии mid используется стоп-лосс.
    /// </summary>
    public static string TpslFor(OrderSide side, decimal triggerPx, decimal? mid)
    {
        // If mid is missing or not positive, the trigger is always sent as a stop-loss.
        if (mid is null or <= 0m)
        {
            return "sl";
        }

        // A trigger equal to mid counts as a stop-loss for both sides.
        bool isTakeProfit = side == OrderSide.Buy ? triggerPx < mid.Value : triggerPx > mid.Value;
        return isTakeProfit ? "tp" : "sl";
    }

    /// <summary>Decimal в строковом формате биржи (<see cref="HyperliquidWire.Decimal"/>).</summary>
    public static string Wire(decimal value) => HyperliquidWire.Decimal(value);

    private static decimal Pow10(int n)
    {
        decimal result = 1m;
        for (int i = 0; i < n; i++)
        {
            result *= 10m;
        }

        return result;
    }
}
