/*
 * Immutable balance record for one asset, exposed through IBalance.
 */
using TradeSystem.Core.Account;

namespace Balances;

internal sealed class BalanceSnapshot : IBalance
{
    public string Asset { get; }
    public decimal Free { get; }
    public decimal Locked { get; }
    public decimal Total { get; }

    public BalanceSnapshot(string asset, decimal free, decimal locked, decimal total)
    {
        Asset = asset;
        Free = free;
        Locked = locked;
        // Total is stored as passed rather than computed from Free and Locked, and no argument is
        // checked.
        Total = total;
    }
}
