namespace TradeSystem.Core.Account;

/// <summary>
/// Represents an asset balance in an account
/// </summary>
public interface IBalance
{
    /// <summary>
    /// Asset symbol (e.g., BTC, USDT, ETH)
    /// </summary>
    string Asset { get; }

    /// <summary>
    /// Free (available) balance
    /// </summary>
    decimal Free { get; }

    /// <summary>
    /// Locked balance in active orders
    /// </summary>
    decimal Locked { get; }

    /// <summary>
    /// Total balance (Free + Locked)
    /// </summary>
    decimal Total { get; }
}
