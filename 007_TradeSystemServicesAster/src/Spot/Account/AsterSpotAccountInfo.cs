using System.Collections.Generic;
using TradeSystem.Core.Account;

namespace TradeSystem.Services.Aster.Spot.Account;

/// <summary>
/// Снимок спотового аккаунта Aster (<c>GET /api/v3/account</c>): флаги прав и балансы по активам.
/// </summary>
public sealed class AsterSpotAccountInfo : IAccountInfo
{
    public bool CanTrade { get; }
    public bool CanDeposit { get; }
    public bool CanWithdraw { get; }
    public long UpdateTime { get; }
    public IReadOnlyList<IBalance> Balances { get; }

    public AsterSpotAccountInfo(
        bool canTrade,
        bool canDeposit,
        bool canWithdraw,
        long updateTime,
        IReadOnlyList<IBalance> balances)
    {
        CanTrade = canTrade;
        CanDeposit = canDeposit;
        CanWithdraw = canWithdraw;
        UpdateTime = updateTime;
        Balances = balances;
    }
}
