/*
 * Immutable data carriers that present Hyperliquid balances, perpetual positions and account
 * totals through the core account interfaces. The primary constructor fixes each value once, with
 * no checks or derivation, so whoever builds these objects decides every number. Only HasPosition
 * reads another stored value, and the other members that are not constructor values return
 * constants. HyperliquidPerpPosition.Empty gives a position with all numbers at zero.
 */
using TradeSystem.Core.Account;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

public sealed class HyperliquidBalance(
    string asset,
    decimal free,
    decimal locked,
    decimal total) : IBalance
{
    public string Asset { get; } = asset;
    public decimal Free { get; } = free;
    public decimal Locked { get; } = locked;
    /// <summary>
    /// Stored as passed in and not computed from Free and Locked, so nothing here keeps the three
    /// consistent.
    /// </summary>
    public decimal Total { get; } = total;
}

public sealed class HyperliquidPerpPosition(
    string symbol,
    string coin,
    decimal entryPrice,
    decimal positionAmt,
    decimal unrealizedProfit,
    int leverage,
    bool isolated,
    decimal liquidationPrice,
    decimal marginUsed,
    decimal positionValue,
    int maxLeverage) : IMarginPosition, IPosition
{
    public string Symbol { get; } = symbol;
    public string Coin { get; } = coin;
    public decimal EntryPrice { get; } = entryPrice;
    public decimal PositionAmt { get; } = positionAmt;
    public decimal UnrealizedProfit { get; } = unrealizedProfit;
    public int Leverage { get; } = leverage;
    /// <summary>Перп Hyperliquid — однонаправленный (net), что соответствует режиму BOTH Binance.</summary>
    public string PositionSide => "BOTH";
    public bool Isolated { get; } = isolated;
    /// <summary>
    /// Any non-zero amount, positive or negative, counts as an open position; only exactly zero
    /// does not.
    /// </summary>
    public bool HasPosition => PositionAmt != 0m;
    public decimal LiquidationPrice { get; } = liquidationPrice;
    public decimal MarginUsed { get; } = marginUsed;
    public decimal PositionValue { get; } = positionValue;
    public int MaxLeverage { get; } = maxLeverage;

    /// <summary>
    /// Every numeric field is zero, including leverage and max leverage, and Isolated is false, so
    /// HasPosition reports false for the result.
    /// </summary>
    public static HyperliquidPerpPosition Empty(string symbol, string coin) =>
        new(symbol, coin, 0m, 0m, 0m, 0, false, 0m, 0m, 0m, 0);
}

public sealed class HyperliquidAccountInfo(
    IReadOnlyList<IBalance> balances,
    IReadOnlyList<IPosition> positions,
    decimal? totalWalletBalance,
    decimal? totalUnrealizedProfit,
    decimal? availableBalance,
    decimal? totalMarginBalance,
    long updateTime) : IAccountInfo
{
    /// <summary>
    /// Constant: it reports true whatever the balances, positions or totals hold.
    /// </summary>
    public bool CanTrade => true;

    public IReadOnlyList<IBalance> Balances { get; } = balances;
    public IReadOnlyList<IPosition> Positions { get; } = positions;
    public decimal? TotalWalletBalance { get; } = totalWalletBalance;
    public decimal? TotalUnrealizedProfit { get; } = totalUnrealizedProfit;
    public decimal? AvailableBalance { get; } = availableBalance;
    public decimal? TotalMarginBalance { get; } = totalMarginBalance;
    public long UpdateTime { get; } = updateTime;
}
