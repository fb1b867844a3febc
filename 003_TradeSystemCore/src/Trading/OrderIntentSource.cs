namespace TradeSystem.Core.Trading;

/// <summary>
/// Indicates how an order was initiated at the producer side.
/// </summary>
public enum OrderIntentSource
{
    /// <summary>
    /// Order created from order book UI interaction.
    /// </summary>
    OrderBook,

    /// <summary>
    /// Order created from chart UI interaction.
    /// </summary>
    Chart,

    /// <summary>
    /// Order created from a hotkey command.
    /// </summary>
    Hotkey,

    /// <summary>
    /// Order created manually from any unspecified UI flow.
    /// </summary>
    Manual,

    /// <summary>
    /// Order created by an automated trading algorithm.
    /// </summary>
    Algorithm,

    /// <summary>
    /// Source could not be identified.
    /// </summary>
    Unknown
}
