namespace TradeSystem.Core.Market;

/// <summary>
/// Side of a trade (buy or sell)
/// </summary>
public enum TradeSide
{
    /// <summary>
    /// Buy side
    /// </summary>
    Buy = 0,

    /// <summary>
    /// Sell side
    /// </summary>
    Sell = 1
}
