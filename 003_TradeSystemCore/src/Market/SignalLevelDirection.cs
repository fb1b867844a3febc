namespace TradeSystem.Core.Market;

/// <summary>
/// Direction of price crossing for a signal.
/// </summary>
public enum SignalLevelDirection
{
    /// <summary>
    /// Trigger when price crosses above this level.
    /// </summary>
    Above,

    /// <summary>
    /// Trigger when price crosses below this level.
    /// </summary>
    Below
}
