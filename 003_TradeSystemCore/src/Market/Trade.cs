/*
 * Immutable record of one executed trade, with symbol, price, quantity, time, side and aggregate
 * trade id all set once in the constructor and exposed read-only.
 */
using System;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Market
{
    public sealed class Trade
    {
        public Symbol Symbol { get; }
        public Price Price { get; }
        public Quantity Quantity { get; }
        public DateTimeOffset TradeTime { get; }
        public TradeSide Side { get; }
        public long AggregateTradeId { get; }

        public Trade(Symbol symbol, Price price, Quantity quantity, DateTimeOffset tradeTime, TradeSide side, long aggregateTradeId)
        {
            Symbol = symbol;
            Price = price;
            Quantity = quantity;
            TradeTime = tradeTime;
            Side = side;
            AggregateTradeId = aggregateTradeId;
        }
    }
}
