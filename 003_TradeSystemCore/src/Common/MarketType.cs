namespace TradeSystem.Core.Common;

/// <summary>
/// Market type/domain.
/// </summary>
public enum MarketType
{
    /// <summary>
    /// Spot market
    /// </summary>
    Spot,

    /// <summary>
    /// Futures market
    /// </summary>
    Futures
}
