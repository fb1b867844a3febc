namespace TradeSystem.Core.UserData;

/// <summary>
/// Order types supported by Binance
/// </summary>
public enum OrderType
{
    /// <summary>
    /// Limit order
    /// </summary>
    Limit,

    /// <summary>
    /// Market order
    /// </summary>
    Market,

    /// <summary>
    /// Stop loss order
    /// </summary>
    StopLoss,

    /// <summary>
    /// Stop loss limit order
    /// </summary>
    StopLossLimit,

    /// <summary>
    /// Take profit order
    /// </summary>
    TakeProfit,

    /// <summary>
    /// Take profit limit order
    /// </summary>
    TakeProfitLimit,

    /// <summary>
    /// Limit maker order (post-only)
    /// </summary>
    LimitMaker,

    /// <summary>
    /// Trailing stop market order
    /// </summary>
    TrailingStopMarket,

    /// <summary>
    /// Liquidation order
    /// </summary>
    Liquidation
}
