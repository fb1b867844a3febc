using System;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.Screener;

/// <summary>
/// Exchange-reported trade-count statistic per (exchange, marketType, symbol).
/// </summary>
public interface IScreenerTradeCountProvider
{
    /// <summary>Trade count for the symbol, or null when unavailable.</summary>
    long? TryGetCount(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame);

    /// <summary>Whether this source covers the given exchange+market pair.</summary>
    bool Covers(string exchangeId, MarketType marketType);

    /// <summary>Raised after any count changes.</summary>
    event Action CountsUpdated;

    /// <summary>Whether the underlying subscription connection is up.</summary>
    bool IsConnected { get; }

    /// <summary>Raised after <see cref="IsConnected"/> changes.</summary>
    event Action<bool> ConnectionChanged;
}
