namespace TradeSystem.Core.Trading;

/// <summary>
/// Describes the trading purpose of an active order.
/// </summary>
public enum ActiveOrderKind
{
    /// <summary>
    /// Standard human/algorithmic order.
    /// </summary>
    Regular,

    /// <summary>
    /// Protective stop-loss order.
    /// </summary>
    StopLoss,

    /// <summary>
    /// Take-profit order.
    /// </summary>
    TakeProfit,

    /// <summary>
    /// Pending entry order with stop/trigger semantics.
    /// </summary>
    PendingStop
}
