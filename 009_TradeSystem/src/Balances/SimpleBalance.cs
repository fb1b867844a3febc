/*
 * Holds one asset's free and locked amounts and reports their sum as Total, so Total always equals
 * Free plus Locked.
 */
using TradeSystem.Core.Account;

namespace Balances;

/// <summary>
/// 자산 잔고 항목 구현(IBalance).
/// </summary>
internal sealed class SimpleBalance(string asset, decimal free, decimal locked) : IBalance
{
    public string Asset => asset;

    public decimal Free => free;

    public decimal Locked => locked;

    public decimal Total => Free + Locked;
}
