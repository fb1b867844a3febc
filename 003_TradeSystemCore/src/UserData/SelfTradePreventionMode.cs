namespace TradeSystem.Core.UserData;

/// <summary>
/// Self-trade prevention modes
/// </summary>
public enum SelfTradePreventionMode
{
    /// <summary>
    /// No self-trade prevention
    /// </summary>
    None,

    /// <summary>
    /// Expire taker order
    /// </summary>
    ExpireTaker,

    /// <summary>
    /// Expire maker order
    /// </summary>
    ExpireMaker,

    /// <summary>
    /// Expire both orders
    /// </summary>
    ExpireBoth
}
