/*
 * Immutable record of one executed spot trade for the shared user-trade contract, filled entirely
 * through the constructor.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Aster.Spot.Account;

/// <summary>
/// Реализация IUserTrade для Aster Spot (с isMaker).
/// PositionSide всегда null (спот не имеет positionSide).
/// </summary>
public sealed class AsterSpotUserTrade : IUserTrade
{
    public string Symbol { get; }
    public long TradeId { get; }
    public long OrderId { get; }
    public OrderSide Side { get; }
    public decimal Price { get; }
    public decimal Quantity { get; }
    /// <summary>
    /// Spot fills here carry no realized profit, so this value is fixed at zero and is not supplied
    /// by the constructor.
    /// </summary>
    public decimal RealizedPnl => 0m;
    public decimal Commission { get; }
    public string CommissionAsset { get; }
    public long Time { get; }
    public bool IsMaker { get; }
    public string? PositionSide => null;

    /// <summary>
    /// Every argument is stored as given, with no validation or normalization, so any checks must
    /// happen before construction.
    /// </summary>
    public AsterSpotUserTrade(
        string symbol,
        long tradeId,
        long orderId,
        OrderSide side,
        decimal price,
        decimal quantity,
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
        Commission = commission;
        CommissionAsset = commissionAsset;
        Time = time;
        IsMaker = isMaker;
    }
}
