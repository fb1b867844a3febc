namespace TradeSystem.Core.Account;

/// <summary>
/// Account information including balances and permissions
/// </summary>
public struct AccountInfo
{
    /// <summary>
    /// Total wallet balance in USDT
    /// </summary>
    public decimal TotalWalletBalance;

    /// <summary>
    /// Available balance for trading in USDT
    /// </summary>
    public decimal AvailableBalance;

    /// <summary>
    /// Total unrealized profit/loss from futures positions
    /// </summary>
    public decimal TotalUnrealizedProfit;

    /// <summary>
    /// Whether the account can trade
    /// </summary>
    public bool CanTrade;
}
