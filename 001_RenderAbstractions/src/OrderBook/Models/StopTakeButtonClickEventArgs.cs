using System;

namespace Render.Abstractions.OrderBook.Models
{
    /// <summary>
    /// Event args for take profit/stop loss button click events
    /// </summary>
    public sealed class StopTakeButtonClickEventArgs : EventArgs
    {
        public StopTakeLineType Type { get; }
        public StopTakeButtonAction Action { get; }
        /// <summary>
        /// Null when the click carries no price; callers must check HasValue.
        /// </summary>
        public decimal? Price { get; }

        public StopTakeButtonClickEventArgs(StopTakeLineType type, StopTakeButtonAction action, decimal? price = null)
        {
            Type = type;
            Action = action;
            Price = price;
        }
    }
}
