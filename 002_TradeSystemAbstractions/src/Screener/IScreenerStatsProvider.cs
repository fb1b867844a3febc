using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.Screener;

/// <summary>
/// Source of computed screener statistics keyed by (exchange, marketType, symbol).
/// </summary>
public interface IScreenerStatsProvider
{
    /// <summary>
    /// Volume surge as a percentage, or null when not available.
    /// </summary>
    long? TryGetVolumeSurgePercent(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame);

    /// <summary>
    /// Same shape as <see cref="TryGetVolumeSurgePercent"/> for trades amount.
    /// </summary>
    long? TryGetTradesSurgePercent(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame);

    /// <summary>
    /// Open-interest % change, or null when not available.
    /// </summary>
    decimal? TryGetOiChangePercent(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame);

    /// <summary>Absolute OI change in USD, or null when not available.</summary>
    long? TryGetOiChangeAbsUsd(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame);

    /// <summary>Fires after the statistics are recomputed. Subscribers should re-read values.</summary>
    event System.Action StatsUpdated;
}
