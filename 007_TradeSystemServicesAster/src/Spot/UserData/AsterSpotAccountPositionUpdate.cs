using System.Collections.Generic;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Aster.Spot.UserData;

/// <summary>
/// Спотовое событие "outboundAccountPosition": только балансы, позиций у спота нет.
/// </summary>
public sealed class AsterSpotAccountPositionUpdate : IAccountPositionUpdate
{
    public string EventType => "outboundAccountPosition";
    public long EventTime { get; }
    public long LastAccountUpdateTime { get; }
    public IReadOnlyList<IBalance> Balances { get; }

    public AsterSpotAccountPositionUpdate(
        long eventTime,
        long lastAccountUpdateTime,
        IReadOnlyList<IBalance> balances)
    {
        EventTime = eventTime;
        LastAccountUpdateTime = lastAccountUpdateTime;
        Balances = balances;
    }
}
