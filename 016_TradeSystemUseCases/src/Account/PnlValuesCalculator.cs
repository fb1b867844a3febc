/*
 * Turns a position's price move into PnL as a percent of entry price and as a tick count.
 * FromUnrealizedProfit gets the per-unit move from the profit and passes it to FromPriceDiff,
 * which flips both signs for short positions.
 */
namespace TradeSystem.UseCases.Account
{
    /// <summary>
    /// Price difference → PnL values in percent and price ticks. Same formula as PositionsPnlFormatter.
    /// </summary>
    public static class PnlValuesCalculator
    {
        public static (decimal pnlPercent, decimal pnlTicks) FromPriceDiff(decimal priceDiff, decimal entryPrice, decimal positionAmt, decimal tickSize)
        {
            decimal pnlTicks = tickSize > 0 ? priceDiff / tickSize : 0;
            decimal pnlPercent = entryPrice > 0 ? (priceDiff / entryPrice) * 100m : 0;
            if (positionAmt < 0)
            {
                pnlTicks = -pnlTicks;
                pnlPercent = -pnlPercent;
            }
            return (pnlPercent, pnlTicks);
        }

        public static (decimal pnlPercent, decimal pnlTicks) FromUnrealizedProfit(decimal unrealizedProfit, decimal entryPrice, decimal positionAmt, decimal tickSize)
        {
            if (positionAmt == 0)
                return (0m, 0m);
            // Dividing by a negative amount gives a negative move, which FromPriceDiff then
            // negates. For example, profit 10, amount -2, entry 100 and tick 0.5 give a move of
            // -5, which becomes 10 ticks and 5 percent.
            return FromPriceDiff(unrealizedProfit / positionAmt, entryPrice, positionAmt, tickSize);
        }
    }
}
