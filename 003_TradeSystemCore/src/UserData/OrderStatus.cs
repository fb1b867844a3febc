namespace TradeSystem.Core.UserData;

/// <summary>
/// Order status
/// </summary>
public enum OrderStatus
{
    /// <summary>
    /// Order is pending (not yet submitted or accepted)
    /// </summary>
    Pending = 0,

    /// <summary>
    /// Order has been accepted by the exchange
    /// </summary>
    New,

    /// <summary>
    /// Order has been partially filled
    /// </summary>
    PartiallyFilled,

    /// <summary>
    /// Order has been completely filled
    /// </summary>
    Filled,

    /// <summary>
    /// Order has been canceled
    /// </summary>
    Canceled,

    /// <summary>
    /// Order cancellation is pending
    /// </summary>
    PendingCancel,

    /// <summary>
    /// Order was rejected by the exchange
    /// </summary>
    Rejected,

    /// <summary>
    /// Order has expired
    /// </summary>
    Expired,

    /// <summary>
    /// Order expired due to exchange matching rules (e.g. STP)
    /// </summary>
    ExpiredInMatch
}
