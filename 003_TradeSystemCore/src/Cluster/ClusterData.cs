/*
 * Holds the buy and sell volume at each price inside one time interval for a symbol, plus optional
 * open, close, high, low and volume. ClusterData is built once from its levels and prices and
 * derives its direction by comparing open with close. CreateEmpty gives a placeholder with no
 * levels. ClusterLevel is the per-price row, and it computes delta and total from its two volumes
 * on each read.
 */
using System;
using System.Collections.Generic;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Cluster;

public sealed class ClusterData
{
    public Symbol Symbol { get; }
    public ClusterTimeInterval TimeInterval { get; }
    public IReadOnlyList<ClusterLevel> Levels { get; }
    public DateTimeOffset LastUpdateTime { get; }
    public Price? OpenPrice { get; }
    public Price? ClosePrice { get; }
    public Price? LogicalHigh { get; }
    public Price? LogicalLow { get; }
    public decimal? LogicalVolume { get; }

    /// <summary>
    /// Neutral when either open or close is missing or when they are equal; for example, open 100
    /// and close 101 give Bullish.
    /// </summary>
    public ClusterDirection Direction
    {
        get
        {
            if (!OpenPrice.HasValue || !ClosePrice.HasValue)
                return ClusterDirection.Neutral;
            if (ClosePrice.Value > OpenPrice.Value)
                return ClusterDirection.Bullish;
            if (ClosePrice.Value < OpenPrice.Value)
                return ClusterDirection.Bearish;
            return ClusterDirection.Neutral;
        }
    }

    public ClusterData(
        Symbol symbol,
        ClusterTimeInterval timeInterval,
        IReadOnlyList<ClusterLevel> levels,
        DateTimeOffset lastUpdateTime,
        Price? openPrice = null,
        Price? closePrice = null,
        Price? logicalHigh = null,
        Price? logicalLow = null,
        decimal? logicalVolume = null)
    {
        Symbol = symbol;
        TimeInterval = timeInterval;
        // The list is kept as passed, not copied, so changes made through the caller's reference
        // show up here.
        Levels = levels;
        LastUpdateTime = lastUpdateTime;
        OpenPrice = openPrice;
        ClosePrice = closePrice;
        LogicalHigh = logicalHigh;
        LogicalLow = logicalLow;
        LogicalVolume = logicalVolume;
    }

    /// <summary>
    /// An empty cluster has no levels, takes the interval start as its update time and leaves every
    /// price null, so its Direction is Neutral.
    /// </summary>
    public static ClusterData CreateEmpty(Symbol symbol, ClusterTimeInterval timeInterval)
    {
        return new ClusterData(
            symbol: symbol, 
            timeInterval: timeInterval, 
            levels: Array.Empty<ClusterLevel>(), 
            lastUpdateTime: timeInterval.Start);
    }
}

public readonly struct ClusterLevel
{
    public Price Price { get; }
    public Quantity BuyVolume { get; }
    public Quantity SellVolume { get; }

    /// <summary>
    /// Positive when buying dominates; buy 3 and sell 5 give a delta of -2 and a total of 8.
    /// </summary>
    public decimal Delta => BuyVolume.Value - SellVolume.Value;
    public decimal TotalVolume => BuyVolume.Value + SellVolume.Value;

    public ClusterLevel(Price price, Quantity buyVolume, Quantity sellVolume)
    {
        Price = price;
        BuyVolume = buyVolume;
        SellVolume = sellVolume;
    }

    public override string ToString() => $"Price: {Price}, Buy: {BuyVolume}, Sell: {SellVolume}, Delta: {Delta}";
}
