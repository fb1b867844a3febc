/*
 * Immutable records hold open orders, status entries that pair an order with a status string and
 * timestamp, and trade fills, with prices and sizes as decimals.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

public sealed record HyperliquidOpenOrder(
    string Coin,
    long Oid,
    string? Cloid,
    OrderSide Side,
    decimal LimitPx,
    decimal Sz,
    decimal OrigSz,
    long Timestamp,
    string? OrderType,
    string? Tif,
    bool ReduceOnly,
    bool IsTrigger,
    decimal TriggerPx,
    string? TriggerCondition,
    bool IsPositionTpsl)
{
    /// <summary>
    /// A null OrderType yields false, because the null-conditional result is compared with true;
    /// otherwise it matches "Take Profit" anywhere in the text, ignoring case.
    /// </summary>
    public bool IsTakeProfit => OrderType?.Contains("Take Profit", StringComparison.OrdinalIgnoreCase) == true;
}

public sealed record HyperliquidOrderStatus(
    HyperliquidOpenOrder Order,
    string Status,
    long StatusTimestamp);

public sealed record HyperliquidFill(
    string Coin,
    decimal Px,
    decimal Sz,
    OrderSide Side,
    long Time,
    decimal StartPosition,
    string? Dir,
    decimal ClosedPnl,
    long Oid,
    long Tid,
    string? Cloid,
    bool Crossed,
    decimal Fee,
    string? FeeToken);
