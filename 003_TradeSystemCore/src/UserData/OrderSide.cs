namespace TradeSystem.Core.UserData;

/// <summary>
/// Order side (buy or sell)
/// </summary>
public enum OrderSide
{
    /// <summary>
    /// Buy order
    /// </summary>
    Buy,

    /// <summary>
    /// Sell order
    /// </summary>
    Sell
}
