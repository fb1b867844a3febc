namespace TradeSystem.Core.UserData;

/// <summary>
/// Execution type for order events
/// </summary>
public enum ExecutionType
{
    /// <summary>
    /// New order status
    /// </summary>
    New,

    /// <summary>
    /// Order has been canceled
    /// </summary>
    Canceled,

    /// <summary>
    /// Order has been replaced
    /// </summary>
    Replaced,

    /// <summary>
    /// Order has been rejected
    /// </summary>
    Rejected,

    /// <summary>
    /// Order has been filled (partially or completely)
    /// </summary>
    Trade,

    /// <summary>
    /// Order has expired
    /// </summary>
    Expired,

    /// <summary>
    /// Trade prevention has occurred
    /// </summary>
    TradePrevention,

    /// <summary>
    /// Order has been amended
    /// </summary>
    Amendment,

    /// <summary>
    /// Calculated execution
    /// </summary>
    Calculated
}
