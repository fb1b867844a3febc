/*
 * Bundles the take-profit, stop-loss, entry and current prices with the IsLong flag in a read-only
 * value type. Each price is nullable, so any of them can be absent.
 */
namespace Render.Abstractions.OrderBook.Models
{
    /// <summary>
    /// Immutable data structure containing take profit and stop loss line information
    /// </summary>
    public readonly struct StopTakeLineInfo
    {
        public decimal? TakeProfitPrice { get; }
        public decimal? StopLossPrice { get; }
        public decimal? EntryPrice { get; }
        public decimal? CurrentPrice { get; }
        public bool IsLong { get; }

        /// <summary>
        /// Values are stored as given, and no ordering between the prices is enforced.
        /// </summary>
        public StopTakeLineInfo(decimal? takeProfitPrice, decimal? stopLossPrice,
            decimal? entryPrice, decimal? currentPrice, bool isLong)
        {
            TakeProfitPrice = takeProfitPrice;
            StopLossPrice = stopLossPrice;
            EntryPrice = entryPrice;
            CurrentPrice = currentPrice;
            IsLong = isLong;
        }
    }
}
