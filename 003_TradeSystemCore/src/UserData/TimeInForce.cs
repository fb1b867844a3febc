namespace TradeSystem.Core.UserData;

/// <summary>
/// Time in force options for orders
/// </summary>
public enum TimeInForce
{
    /// <summary>
    /// Good Till Cancel - order remains active until cancelled
    /// </summary>
    GTC,

    /// <summary>
    /// Immediate Or Cancel - order must be filled immediately, cancelled if not
    /// </summary>
    IOC,

    /// <summary>
    /// Fill Or Kill - order must be filled completely or cancelled
    /// </summary>
    FOK,

    /// <summary>
    /// Good Till Crossing - order cancelled if it would execute immediately
    /// </summary>
    GTX,

    /// <summary>
    /// Good Till Date - order remains active until specified time
    /// </summary>
    GTD
}
