namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>
/// Orders a request gated on a served <c>/exchange</c> action ahead of backlog public
/// reads waiting for the same shared REST token bucket.
/// </summary>
public enum HyperliquidRestPriority
{
    /// <summary>
    /// Lower value means higher priority, so High sorts ahead of Normal and Normal ahead of Low.
    /// </summary>
    High = 0,
    Normal = 1,
    Low = 2
}
