/*
 * Carries a request to move a stop-take line of the given Type from FromPrice to ToPrice as event
 * data. The values are stored as passed and cannot change afterwards.
 */
using System;

namespace Render.Abstractions.OrderBook.Models
{
    /// <summary>
    /// Event args for stop-take line move request
    /// </summary>
    public sealed class StopTakeMoveRequestedEventArgs : EventArgs
    {
        public StopTakeLineType Type { get; }
        public decimal FromPrice { get; }
        public decimal ToPrice { get; }

        public StopTakeMoveRequestedEventArgs(StopTakeLineType type, decimal fromPrice, decimal toPrice)
        {
            Type = type;
            FromPrice = fromPrice;
            ToPrice = toPrice;
        }
    }
}
