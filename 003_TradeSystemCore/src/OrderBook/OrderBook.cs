/*
 * Value types that describe order book data: a book or snapshot with its last update id and
 * bid/ask levels, a requested depth, an incremental diff carrying an update-id range, and a live
 * update that also names its symbol. None of them validates, sorts or copies the level lists; they
 * keep the references they are given.
 */
using System.Collections.Generic;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.OrderBook
{
    /// <summary>
    /// 주문장 상태(마지막 업데이트 ID와 호가 목록)이다.
    /// </summary>
    public readonly struct OrderBook
    {
        public long LastUpdateId { get; }
        public IReadOnlyList<OrderBookLevel> Bids { get; }
        public IReadOnlyList<OrderBookLevel> Asks { get; }

        public OrderBook(
            long lastUpdateId,
            IReadOnlyList<OrderBookLevel> bids,
            IReadOnlyList<OrderBookLevel> asks)
        {
            LastUpdateId = lastUpdateId;
            Bids = bids;
            Asks = asks;
        }
    }

    /// <summary>
    /// 주문장 한 호가 레벨.
    /// </summary>
    public struct OrderBookLevel
    {
        /// <summary>
        /// Mutable public fields on a struct: a level read from an IReadOnlyList is a copy, so
        /// writing list[i].Price does not compile, and changing a local copy leaves the list
        /// unchanged.
        /// </summary>
        public Price Price;
        public Quantity Quantity;

        public OrderBookLevel(Price price, Quantity quantity)
        {
            Price = price;
            Quantity = quantity;
        }
    }

    /// <summary>
    /// 주문장 조회 깊이를 나타낸다.
    /// </summary>
    public readonly struct OrderBookDepth
    {
        /// <summary>
        /// No range check is made here, so zero or negative depths are accepted as given.
        /// </summary>
        public int Value { get; }

        public OrderBookDepth(int value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// 주문장 스냅샷이다.
    /// </summary>
    public readonly struct OrderBookSnapshot
    {
        public long LastUpdateId { get; }
        public IReadOnlyList<OrderBookLevel> Bids { get; }
        public IReadOnlyList<OrderBookLevel> Asks { get; }

        public OrderBookSnapshot(
            long lastUpdateId,
            IReadOnlyList<OrderBookLevel> bids,
            IReadOnlyList<OrderBookLevel> asks)
        {
            LastUpdateId = lastUpdateId;
            Bids = bids;
            Asks = asks;
        }
    }

    /// <summary>
    /// 거래소가 업데이트 범위를 명시한 주문장 증분 변경이다.
    /// </summary>
    public readonly struct OrderBookDiff
    {
        public long FirstUpdateId { get; }
        public long LastUpdateId { get; }
        public IReadOnlyList<OrderBookLevel> Bids { get; }
        public IReadOnlyList<OrderBookLevel> Asks { get; }
        /// <summary>
        /// Null when the diff is built through the constructor without this parameter.
        /// </summary>
        public long? PreviousLastUpdateId { get; }
        public long? EventTimeMs { get; }

        /// <summary>
        /// Chains to the full constructor with previousLastUpdateId set to null. When five
        /// arguments are passed, C# overload resolution picks this constructor over the one that
        /// would need a default filled in, so the fifth value becomes eventTimeMs; to set
        /// previousLastUpdateId, pass six arguments or name the parameter.
        /// </summary>
        public OrderBookDiff(
            long firstUpdateId,
            long lastUpdateId,
            IReadOnlyList<OrderBookLevel> bids,
            IReadOnlyList<OrderBookLevel> asks,
            long? eventTimeMs = null)
            : this(firstUpdateId, lastUpdateId, bids, asks, null, eventTimeMs)
        {
        }

        public OrderBookDiff(
            long firstUpdateId,
            long lastUpdateId,
            IReadOnlyList<OrderBookLevel> bids,
            IReadOnlyList<OrderBookLevel> asks,
            long? previousLastUpdateId,
            long? eventTimeMs = null)
        {
            FirstUpdateId = firstUpdateId;
            LastUpdateId = lastUpdateId;
            Bids = bids;
            Asks = asks;
            PreviousLastUpdateId = previousLastUpdateId;
            EventTimeMs = eventTimeMs;
        }
    }

    /// <summary>
    /// 라이브 주문장 갱신 payload이다.
    /// </summary>
    public struct OrderBookUpdate
    {
        /// <summary>
        /// Unlike OrderBookDiff, this type exposes mutable public fields, so any holder of a copy
        /// can change that copy.
        /// </summary>
        public Symbol Symbol;
        public IReadOnlyList<OrderBookLevel> Bids;
        public IReadOnlyList<OrderBookLevel> Asks;
        public long FirstUpdateId;
        public long LastUpdateId;
        public long? EventTimeMs;

        public OrderBookUpdate(
            Symbol symbol,
            IReadOnlyList<OrderBookLevel> bids,
            IReadOnlyList<OrderBookLevel> asks,
            long firstUpdateId,
            long lastUpdateId,
            long? eventTimeMs = null)
        {
            Symbol = symbol;
            Bids = bids;
            Asks = asks;
            FirstUpdateId = firstUpdateId;
            LastUpdateId = lastUpdateId;
            EventTimeMs = eventTimeMs;
        }
    }
}
