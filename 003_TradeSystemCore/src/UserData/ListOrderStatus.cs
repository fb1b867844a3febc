namespace TradeSystem.Core.UserData;

/// <summary>
/// Type of order list operation
/// </summary>
public enum ListStatusType
{
    /// <summary>
    /// Response to list request
    /// </summary>
    Response,
    /// <summary>
    /// Execution of the order list has started. Values are implicit, so this is 1, and reordering
    /// members changes it.
    /// </summary>
    ExecStarted,
    /// <summary>
    /// All orders in the list are done
    /// </summary>
    AllDone
}

/// <summary>
/// Status of the order list
/// </summary>
public enum ListOrderStatus
{
    /// <summary>
    /// Orders are being executed
    /// </summary>
    Executing,

    /// <summary>
    /// All orders are done (filled or canceled)
    /// </summary>
    AllDone,

    /// <summary>
    /// List operation was rejected
    /// </summary>
    Reject
}
