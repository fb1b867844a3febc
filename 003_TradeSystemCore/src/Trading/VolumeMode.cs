namespace TradeSystem.Core.Trading;

/// <summary>
/// Defines how the volume is specified (in base asset quantity or quote asset amount)
/// </summary>
public enum VolumeMode
{
    /// <summary>
    /// Volume is specified in base asset quantity (e.g., BTC for BTCUSDT).
    /// </summary>
    Lots,

    /// <summary>
    /// Volume is specified in quote asset (e.g., USDT for BTCUSDT). Quantity will be (Amount / Price).
    /// </summary>
    Quote
}
