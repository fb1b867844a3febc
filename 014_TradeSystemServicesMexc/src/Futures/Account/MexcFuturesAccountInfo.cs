/*
 * Holds one read-only snapshot of a futures account: the balance list and three optional totals
 * are fixed in the constructor and exposed unchanged, while trading is always reported as allowed.
 */
using TradeSystem.Core.Account;

namespace TradeSystem.Services.Mexc.Futures.Account;

/// <summary>
/// Информация об аккаунте фьючерсов MEXC.
/// </summary>
public sealed class MexcFuturesAccountInfo : IAccountInfo
{
    /// <summary>
    /// Values are stored without validation, so null totals and the given list reach callers
    /// exactly as passed.
    /// </summary>
    public MexcFuturesAccountInfo(
        IReadOnlyList<IBalance> balances,
        decimal? totalWalletBalance,
        decimal? totalUnrealizedProfit,
        decimal? availableBalance)
    {
        Balances = balances;
        TotalWalletBalance = totalWalletBalance;
        TotalUnrealizedProfit = totalUnrealizedProfit;
        AvailableBalance = availableBalance;
    }

    /// <inheritdoc />
    public bool CanTrade => true;

    /// <inheritdoc />
    public IReadOnlyList<IBalance> Balances { get; }

    /// <inheritdoc />
    public decimal? TotalWalletBalance { get; }

    /// <inheritdoc />
    public decimal? TotalUnrealizedProfit { get; }

    /// <inheritdoc />
    public decimal? AvailableBalance { get; }
}
