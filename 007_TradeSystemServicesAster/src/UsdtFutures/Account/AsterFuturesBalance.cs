using TradeSystem.Core.Account;
namespace TradeSystem.Services.Aster.UsdtFutures.Account;
/// <summary>Баланс актива на фьючерсном кошельке Aster (<c>GET /fapi/v3/account</c>).</summary>
public sealed class AsterFuturesBalance : IBalance
{
    /// <summary>Код актива (напр. <c>"USDT"</c>).</summary>
    public string Asset { get; }

    /// <summary>Баланс кошелька, включая прибыль/убыток в режиме cross.</summary>
    public decimal WalletBalance { get; }

    /// <summary>Нереализованная прибыль/убыток.</summary>
    public decimal UnrealizedProfit { get; }

    /// <summary>Баланс маржи (cross).</summary>
    public decimal MarginBalance { get; }

    /// <summary>Свободный баланс для операций с позицией.</summary>
    public decimal AvailableBalance { get; }

    /// <summary>Баланс кошелька, доступный для трансферов без fee.</summary>
    public decimal CrossWalletBalance { get; }

    /// <summary>Максимальная сумма вывода.</summary>
    public decimal MaxWithdrawAmount { get; }

    /// <inheritdoc />
    public decimal Free => AvailableBalance;

    /// <inheritdoc />
    public decimal Locked => WalletBalance - AvailableBalance;

    /// <inheritdoc />
    public decimal Total => WalletBalance;

    /// <summary>
    /// Free, Locked and Total are derived: wallet 100 with available 70 gives Locked 30. Locked
    /// turns negative when available exceeds wallet, and Total ignores unrealized profit.
    /// </summary>
    public AsterFuturesBalance(
        string asset,
        decimal walletBalance,
        decimal unrealizedProfit,
        decimal marginBalance,
        decimal availableBalance,
        decimal crossWalletBalance,
        decimal maxWithdrawAmount)
    {
        Asset = asset;
        WalletBalance = walletBalance;
        UnrealizedProfit = unrealizedProfit;
        MarginBalance = marginBalance;
        AvailableBalance = availableBalance;
        CrossWalletBalance = crossWalletBalance;
        MaxWithdrawAmount = maxWithdrawAmount;
    }
}
