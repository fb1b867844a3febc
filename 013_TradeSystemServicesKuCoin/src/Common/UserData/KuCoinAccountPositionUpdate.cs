/*
 * Reports one account balance change as an IAccountPositionUpdate. It carries the event's own
 * balance list, and the event time also serves as the last account update time.
 */
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.KuCoin.Common.UserData;

/// <summary>Изменение балансов аккаунта KuCoin (абсолютные значения по активам события).</summary>
public sealed class KuCoinAccountPositionUpdate : IAccountPositionUpdate
{
    public KuCoinAccountPositionUpdate(string eventType, long eventTime, IReadOnlyList<IBalance> balances)
    {
        EventType = eventType;
        EventTime = eventTime;
        // No separate account update time is available, so the event time is reused.
        LastAccountUpdateTime = eventTime;
        Balances = balances;
    }

    public string EventType { get; }
    public long EventTime { get; }
    public long LastAccountUpdateTime { get; }
    public IReadOnlyList<IBalance> Balances { get; }
}
