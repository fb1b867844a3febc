using TradeSystem.Core.UserData;

namespace TradeSystem.Services.KuCoin.Common.UserData;

/// <summary>
/// Сделка пользователя KuCoin (spot hf/fills, futures fills). Amount — в базовой валюте,
/// Total — объём в котируемой валюте (0, если биржа его не дала), Timestamp — Unix мс.
/// </summary>
public sealed record KuCoinUserTrade(
    string Symbol,
    long Id,
    long OrderId,
    OrderSide Side,
    decimal Price,
    decimal Amount,
    decimal Total,
    decimal Fee,
    string FeeAsset,
    long Timestamp,
    bool IsMaker) : IUserTrade
{
    public long TradeId => Id;
    public decimal Quantity => Amount;
    public decimal RealizedPnl => 0m;
    public decimal Commission => Fee;
    public string CommissionAsset => FeeAsset;
    public long Time => Timestamp;
    public string PositionSide => string.Empty;
}
