namespace TradeSystem.Core.Trading;

/// <summary>
/// Stop and take profit type
/// </summary>
public enum StopTakeType
{
    /// <summary>
    /// Take profit
    /// </summary>
    TakeProfit,

    /// <summary>
    /// Stop loss 
    /// </summary>
    StopLoss
}
