/*
 * Immutable holder for one MEXC Futures user trade that implements IUserTrade: the constructor
 * copies each argument unchanged into a get-only property, with no validation or conversion.
 */
using TradeSystem.Core.UserData;

namespace App.Market.Models;

/// <summary>
/// Сделка пользователя MEXC Futures.
/// </summary>
internal sealed class UserTrade : IUserTrade
{
    public string Symbol { get; }
    public long TradeId { get; }
    public long OrderId { get; }
    public OrderSide Side { get; }
    public decimal Price { get; }
    public decimal Quantity { get; }
    public decimal RealizedPnl { get; }
    public decimal Commission { get; }
    public string CommissionAsset { get; }
    public long Time { get; }
    public bool IsMaker { get; }
    /// <summary>
    /// Computed, not stored: it is not a constructor argument and always yields null, so no
    /// position side ever reaches IUserTrade consumers from this type.
    /// </summary>
    public string? PositionSide => null;

    public UserTrade(
        string symbol,
        long tradeId,
        long orderId,
        OrderSide side,
        decimal price,
        decimal quantity,
        decimal realizedPnl,
        decimal commission,
        string commissionAsset,
        long time,
        bool isMaker)
    {
        Symbol = symbol;
        TradeId = tradeId;
        OrderId = orderId;
        Side = side;
        Price = price;
        Quantity = quantity;
        RealizedPnl = realizedPnl;
        Commission = commission;
        CommissionAsset = commissionAsset;
        Time = time;
        IsMaker = isMaker;
    }
}
