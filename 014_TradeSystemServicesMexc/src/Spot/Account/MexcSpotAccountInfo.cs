/*
 * Immutable holder of an account's trading flag, account type and balance list, set once in the
 * constructor and exposed read-only through IAccountInfo. The list reference is stored as passed
 * in.
 */
using System.Collections.Generic;
using TradeSystem.Core.Account;

namespace TradeSystem.Services.Mexc.Spot.Account;

/// <summary>
/// MEXC Spot account information implementation.
/// </summary>
public sealed class MexcSpotAccountInfo : IAccountInfo
{
    private readonly bool _canTrade;
    private readonly IReadOnlyList<IBalance> _balances;
    private readonly string _accountType;

    public bool CanTrade => _canTrade;

    public IReadOnlyList<IBalance> Balances => _balances;

    public string AccountType => _accountType;

    public MexcSpotAccountInfo(bool canTrade, string accountType, IReadOnlyList<IBalance> balances)
    {
        _canTrade = canTrade;
        _accountType = accountType;
        _balances = balances;
    }
}
