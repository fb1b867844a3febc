/*
 * Pairs a position's entry price with an IsLong flag in a read-only value type, fixed once it is
 * constructed.
 */
namespace Render.Abstractions.OrderBook.Models
{
    /// <summary>
    /// Immutable position highlight data
    /// </summary>
    public readonly struct PositionHighlightInfo
    {
        public decimal EntryPrice { get; }
        public bool IsLong { get; }

        public PositionHighlightInfo(decimal entryPrice, bool isLong)
        {
            EntryPrice = entryPrice;
            IsLong = isLong;
        }
    }
}
