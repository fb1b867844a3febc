/*
 * Holds one snapshot of an order book for drawing: bid and ask level lists, a largest-volume value
 * and a timestamp. An instance can be built from lists, or over the first entries of reusable
 * arrays. It can also start empty through CreateForPooling and then be filled and refilled by
 * Reset. Each level carries its price, quantity and side, plus a volume share clamped to the 0 to
 * 1 range.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TradeSystem.Core.Trading;

namespace Render.Abstractions.OrderBook.Models
{
    /// <summary>
    /// Immutable data structure for rendering a complete order book state
    /// </summary>
    public sealed class OrderBookRenderData
    {
        private IReadOnlyList<OrderBookRenderLevel> _bids;
        private IReadOnlyList<OrderBookRenderLevel> _asks;
        private decimal _maxVolume;
        private DateTimeOffset _timestamp;

        public IReadOnlyList<OrderBookRenderLevel> Bids => _bids;
        public IReadOnlyList<OrderBookRenderLevel> Asks => _asks;
        public decimal MaxVolume => _maxVolume;
        public DateTimeOffset Timestamp => _timestamp;

        public OrderBookRenderData(
            IReadOnlyList<OrderBookRenderLevel> bids,
            IReadOnlyList<OrderBookRenderLevel> asks,
            decimal maxVolume,
            DateTimeOffset timestamp)
        {
            _bids = bids ?? throw new ArgumentNullException(nameof(bids));
            _asks = asks ?? throw new ArgumentNullException(nameof(asks));
            _maxVolume = maxVolume;
            _timestamp = timestamp;
        }

        // Constructor for pooled arrays with length
        public OrderBookRenderData(
            OrderBookRenderLevel[] bids,
            int bidsCount,
            OrderBookRenderLevel[] asks,
            int asksCount,
            decimal maxVolume,
            DateTimeOffset timestamp)
        {
            // ArraySegment wraps the arrays without copying, so only the first bidsCount and
            // asksCount entries are exposed, and later writes into those arrays show through this
            // object. A null array or a count beyond the array length throws.
            _bids = new ArraySegment<OrderBookRenderLevel>(bids, 0, bidsCount);
            _asks = new ArraySegment<OrderBookRenderLevel>(asks, 0, asksCount);
            _maxVolume = maxVolume;
            _timestamp = timestamp;
        }

        // Private parameterless constructor for pooling
        private OrderBookRenderData()
        {
            // Starts with empty lists and the MinValue timestamp until Reset supplies real data.
            _bids = Array.Empty<OrderBookRenderLevel>();
            _asks = Array.Empty<OrderBookRenderLevel>();
            _maxVolume = 0;
            _timestamp = DateTimeOffset.MinValue;
        }

        // Reset method for pooling
        public void Reset(
            IReadOnlyList<OrderBookRenderLevel> bids,
            IReadOnlyList<OrderBookRenderLevel> asks,
            decimal maxVolume,
            DateTimeOffset timestamp)
        {
            // Reset replaces all four values in place so the same instance can be reused, and it
            // rejects null lists as the first constructor does.
            _bids = bids ?? throw new ArgumentNullException(nameof(bids));
            _asks = asks ?? throw new ArgumentNullException(nameof(asks));
            _maxVolume = maxVolume;
            _timestamp = timestamp;
        }

        public static OrderBookRenderData Empty()
        {
            // The timestamp is taken when Empty is called, unlike the MinValue that the pooling
            // constructor sets.
            return new OrderBookRenderData(
                Array.Empty<OrderBookRenderLevel>(),
                Array.Empty<OrderBookRenderLevel>(),
                0m,
                DateTimeOffset.UtcNow);
        }

        // Factory method for pooling
        public static OrderBookRenderData CreateForPooling()
        {
            return new OrderBookRenderData();
        }
    }

    /// <summary>
    /// Immutable render level data for order book display
    /// </summary>
    public readonly struct OrderBookRenderLevel
    {
        public decimal Price { get; }
        public decimal Quantity { get; }
        public OrderBookSide Side { get; }
        public float VolumePercentage { get; } // 0.0 to 1.0

        public OrderBookRenderLevel(decimal price, decimal quantity, OrderBookSide side, float volumePercentage)
        {
            Price = price;
            Quantity = quantity;
            Side = side;
            // Out-of-range shares are clamped: 1.4 becomes 1.0 and -0.2 becomes 0.0.
            VolumePercentage = Math.Clamp(volumePercentage, 0f, 1f);
        }
    }
}
