/*
 * Builds display strings for a position's PnL and its volume, choosing currency, percent or ticks
 * by the display mode. Percent and tick values come from PnlValuesCalculator. Labels, signs and
 * number formats are looked up through Ti.L, and amounts are truncated rather than rounded.
 */
using System;
using System.Globalization;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.UseCases.Account
{
    public static class PositionsPnlFormatter
    {
        public static string FormatPnl(
            decimal unrealizedProfit,
            decimal entryPrice,
            decimal positionAmt,
            decimal tickSize,
            PnlDisplayMode mode)
        {
            if (mode == PnlDisplayMode.Currency)
                return FormatCurrency(unrealizedProfit);
            // A flat position has no per-unit move, so percent and tick modes show a dash.
            // Currency mode has already returned above.
            if (positionAmt == 0)
                return Ti.L("common.dash");

            var (pnlPercent, pnlTicks) = PnlValuesCalculator.FromUnrealizedProfit(unrealizedProfit, entryPrice, positionAmt, tickSize);

            switch (mode)
            {
                case PnlDisplayMode.Percent:
                    // The percent is cut to two decimals, so 1.239 becomes 1.23. It gets a plus
                    // sign when it is zero or positive.
                    return entryPrice == 0 ? Ti.L("common.dash") : FormatCurrency(Truncate(pnlPercent, 2), Ti.L("common.amountFormat")) + Ti.L("common.percent");
                case PnlDisplayMode.Points:
                    // Without a positive tick size the tick count is zero, so the currency amount
                    // is shown instead. Otherwise only whole ticks are shown, so 10.9 appears as
                    // 10.
                    return tickSize <= 0
                        ? FormatCurrency(unrealizedProfit)
                        : FormatCurrency(Math.Truncate(pnlTicks), Ti.L("common.zero")) + Ti.L("common.ticks");
                default:
                    return FormatCurrency(unrealizedProfit);
            }
        }

        public static string FormatVolume(decimal positionAmt, decimal entryPrice, PositionsVolumeDisplayMode mode)
        {
            var absAmt = Math.Abs(positionAmt);
            string s;
            if (mode == PositionsVolumeDisplayMode.Quote)
                s = FormatCurrency(absAmt * entryPrice, false);
            else
                s = absAmt.ToString(Ti.L("common.amtFormat"), CultureInfo.InvariantCulture);
            return s;
        }

        private static string FormatCurrency(decimal value, bool postfix = true)
        {
            if (value == 0)
                return Ti.L("common.zero");
            var trunc = Truncate(value, 2);
            var core = trunc.ToString(Ti.L("common.amountFormat"), CultureInfo.InvariantCulture);
            if(!postfix)
                return core + Ti.L("common.symDollar");
            // Zero has already returned, yet 0.004 truncates to 0 and still gets the plus sign.
            return (trunc >= 0 ? Ti.L("common.sym_plus") : string.Empty) + core + Ti.L("common.symDollar");
        }

        private static string FormatCurrency(decimal value, string format)
            => (value >= 0 ? Ti.L("common.sym_plus") : string.Empty) + value.ToString(format, CultureInfo.InvariantCulture);

        /// <summary>Truncate (no rounding).</summary>
        private static decimal Truncate(decimal value, int decimals)
        {
            decimal factor = 1m;
            for (int i = 0; i < decimals; i++)
                factor *= 10m;
            // Scales up, drops the fraction toward zero, then scales back: 2.567 with 2 decimals
            // goes 256.7, then 256, then 2.56.
            return Math.Truncate(value * factor) / factor;
        }
    }
}
