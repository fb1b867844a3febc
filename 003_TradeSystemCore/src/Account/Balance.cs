namespace TradeSystem.Core.Account;

/// <summary>
/// Represents an asset balance in an account
/// </summary>
public struct Balance
{
    /// <summary>
    /// Asset symbol (e.g., BTC, USDT, ETH)
    /// </summary>
    public string Asset;

    /// <summary>
    /// Total wallet balance
    /// </summary>
    public decimal WalletBalance;

    /// <summary>
    /// Available balance for trading
    /// </summary>
    public decimal AvailableBalance;

    /// <summary>
    /// Unrealized profit/loss (for futures)
    /// </summary>
    public decimal UnrealizedPnl;
}
