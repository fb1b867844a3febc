/*
 * Wraps an IPosition and replaces only its entry price with a value fixed at construction, while
 * symbol, amount, unrealized profit and the has-position flag are read from the wrapped position
 * on each access.
 */
namespace TradeSystem.UseCases.Position
{
    using TradeSystem.Core.Account;

    /// <summary>
    /// Позиция-обёртка: ценовая статистика inner, EntryPrice переопределён расчётом.
    /// </summary>
    public sealed class AverageAdjustedPosition : IPosition
    {
        private readonly IPosition inner;
        private readonly decimal entryPrice;

        public AverageAdjustedPosition(IPosition inner, decimal entryPrice)
        {
            this.inner = inner;
            this.entryPrice = entryPrice;
        }

        /// <summary>
        /// Unrealized profit still comes from the inner position and is not recomputed from this
        /// price.
        /// </summary>
        public decimal EntryPrice
            => this.entryPrice;

        public string Symbol
            => this.inner.Symbol;

        public decimal PositionAmt
            => this.inner.PositionAmt;

        public decimal UnrealizedProfit
            => this.inner.UnrealizedProfit;

        public bool HasPosition
            => this.inner.HasPosition;
    }
}
