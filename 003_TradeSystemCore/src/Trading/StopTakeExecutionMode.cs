namespace TradeSystem.Core.Trading;

/// <summary>
/// Where the stop/take trigger engine runs for a `Set` command.
/// </summary>
public enum StopTakeExecutionMode
{
    /// <summary>
    /// Engine watches price locally (can be offline). Placement is deferred until the local trigger condition is met.
    /// </summary>
    Local,

    /// <summary>
    /// Engine places the order on the exchange (`STOP_LOSS` / `TAKE_PROFIT` variants) and watches execution locally.
    /// </summary>
    Exchange
}
