/*
 * Carries a request to move an existing order from FromPrice to ToPrice as event data. Along with
 * the prices it holds the order's identifiers, symbol, both quantities, quote-mode flag, side and
 * kind. All values are stored as passed, with no checks, and cannot change afterwards.
 */
using System;
using TradeSystem.Core.Trading;

namespace Render.Abstractions.OrderBook.Models

{
    /// <summary>
    /// Event arguments for order move requested event
    /// </summary>
    public sealed class OrderMoveRequestedEventArgs : EventArgs
    {
        public long OrderId { get; }
        public string ClientOrderId { get; }
        public string Symbol { get; }
        public decimal FromPrice { get; }
        public decimal ToPrice { get; }
        public decimal Quantity { get; }
        public decimal DisplayQuantity { get; }
        public bool IsQuoteMode { get; }         // True means UI is in quote mode.
        public bool IsBuy { get; }
        public ActiveOrderKind Kind { get; }

        /// <summary>
        /// When kind is omitted, Kind holds the default value of ActiveOrderKind, so a caller that
        /// leaves it out cannot be told apart from one that passes that value.
        /// </summary>
        public OrderMoveRequestedEventArgs(
            long orderId,
            string clientOrderId,
            string symbol,
            decimal fromPrice,
            decimal toPrice,
            decimal quantity,
            decimal displayQuantity,
            bool isQuoteMode,
            bool isBuy,
            ActiveOrderKind kind = default)
        {
            OrderId = orderId;
            ClientOrderId = clientOrderId;
            Symbol = symbol;
            FromPrice = fromPrice;
            ToPrice = toPrice;
            Quantity = quantity;
            DisplayQuantity = displayQuantity;
            IsQuoteMode = isQuoteMode;
            IsBuy = isBuy;
            Kind = kind;
        }
    }
}
