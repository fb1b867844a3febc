namespace TradeSystem.Core.Trading;

/// <summary>
/// Defines how stop/take prices are specified
/// </summary>
public enum StopTakePriceMode
{
    /// <summary>
    /// Absolute price level
    /// </summary>
    Price,

    /// <summary>
    /// Points from entry time price diff
    /// </summary>
    Points,

    /// <summary>
    /// Percent from entry price
    /// </summary>
    Percent
}
