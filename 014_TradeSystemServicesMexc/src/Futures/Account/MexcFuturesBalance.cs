using TradeSystem.Core.Account;

namespace TradeSystem.Services.Mexc.Futures.Account;

/// <summary>
/// Balance implementation from MEXC futures account/assets (currency).
/// </summary>
public sealed class MexcFuturesBalance : IBalance
{
    /// <summary>
    /// Gets the asset symbol (e.g., "USDT").
    /// </summary>
    public string Asset { get; }

    /// <summary>
    /// Gets the available balance (available for use).
    /// </summary>
    public decimal Free { get; }

    /// <summary>
    /// Gets the locked (frozen) balance.
    /// </summary>
    public decimal Locked { get; }

    /// <summary>
    /// Gets the total balance (free + locked).
    /// </summary>
    public decimal Total => Free + Locked;

    /// <summary>
    /// Initializes a new instance of the <see cref="MexcFuturesBalance"/> class.
    /// </summary>
    /// <param name="asset">The asset symbol.</param>
    /// <param name="free">The available balance (availableBalance).</param>
    /// <param name="locked">The locked balance (frozenBalance).</param>
    public MexcFuturesBalance(string asset, decimal free, decimal locked)
    {
        // Asset is not checked for null or empty and is kept exactly as the exchange sent it.
        Asset = asset;
        Free = free;
        Locked = locked;
    }
}
