using System.Collections.Generic;
using TradeSystem.Core.Account;

namespace TradeSystem.Services.Aster.UsdtFutures.Account;

/// <summary>
/// Информация об аккаунте Aster USDT‑фьючерсов (<c>GET /fapi/v3/account</c>):
/// <see cref="IAccountInfo"/> + балансы и открытые позиции.
/// </summary>
public sealed class AsterFuturesAccountInfo : IAccountInfo
{
    /// <summary>Можно ли торговать.</summary>
    public bool CanTrade { get; }

    /// <summary>Можно ли вносить средства.</summary>
    public bool CanDeposit { get; }

    /// <summary>Можно ли выводить средства.</summary>
    public bool CanWithdraw { get; }

    /// <summary>Уровень комиссий (0–9).</summary>
    public int FeeTier { get; }

    /// <summary>Общий баланс кошелька, USDT.</summary>
    public decimal TotalWalletBalance { get; }

    /// <summary>Общая нереализованная прибыль, USDT.</summary>
    public decimal TotalUnrealizedProfit { get; }

    /// <summary>Общий баланс маржи (для cross), USDT.</summary>
    public decimal TotalMarginBalance { get; }

    /// <summary>Доступный баланс, USDT.</summary>
    public decimal AvailableBalance { get; }

    /// <summary>Общая начальная маржа, USDT.</summary>
    public decimal TotalInitialMargin { get; }

    /// <summary>Общая поддерживающая маржа, USDT.</summary>
    public decimal TotalMaintMargin { get; }

    /// <summary>Время последнего обновления (мс epoch).</summary>
    public long UpdateTime { get; }

    /// <summary>Балансы по активам фьючерсного кошелька.</summary>
    public IReadOnlyList<IBalance> Balances { get; }

    /// <summary>Открытые позиции (по символу могут быть несколько — до двух при Dual Side).</summary>
    public IReadOnlyList<IPosition> Positions { get; }

    /// <summary>
    /// Explicit interface members expose the values as nullable for the common contract; this class
    /// always supplies a value, so they are never null here.
    /// </summary>
    int? IAccountInfo.FeeTier => FeeTier;
    decimal? IAccountInfo.TotalWalletBalance => TotalWalletBalance;
    decimal? IAccountInfo.TotalUnrealizedProfit => TotalUnrealizedProfit;
    decimal? IAccountInfo.AvailableBalance => AvailableBalance;
    decimal? IAccountInfo.TotalMarginBalance => TotalMarginBalance;

    /// <summary>
    /// The lists are stored by reference, not copied; Parse passes freshly built lists that it
    /// keeps nowhere else.
    /// </summary>
    public AsterFuturesAccountInfo(
        bool canTrade, bool canDeposit, bool canWithdraw, int feeTier,
        decimal totalWalletBalance, decimal totalUnrealizedProfit, decimal totalMarginBalance,
        decimal availableBalance, decimal totalInitialMargin, decimal totalMaintMargin, long updateTime,
        IReadOnlyList<IBalance> balances, IReadOnlyList<IPosition> positions)
    {
        CanTrade = canTrade;
        CanDeposit = canDeposit;
        CanWithdraw = canWithdraw;
        FeeTier = feeTier;
        TotalWalletBalance = totalWalletBalance;
        TotalUnrealizedProfit = totalUnrealizedProfit;
        TotalMarginBalance = totalMarginBalance;
        AvailableBalance = availableBalance;
        TotalInitialMargin = totalInitialMargin;
        TotalMaintMargin = totalMaintMargin;
        UpdateTime = updateTime;
        Balances = balances;
        Positions = positions;
    }
}
