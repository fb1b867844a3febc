namespace TradeSystem.Core.Trading;

/// <summary>
/// Reason why a stop/take order changed state in the canonical lifecycle.
/// </summary>
public enum StopTakeChangeReason
{
    /// <summary>
    /// Stop/Take order has been set.
    /// </summary>
    Set,

    /// <summary>
    /// Stop/Take order has been cancelled.
    /// </summary>
    Cancelled,

    /// <summary>
    /// Stop/Take order has been triggered.
    /// </summary>
    Triggered,

    /// <summary>
    /// Stop/Take order has been cancelled due to position close.
    /// </summary>
    PositionClosed,

    /// <summary>
    /// Stop/Take order quantity has been updated (Risk Manager).
    /// </summary>
    QuantityUpdated
}
