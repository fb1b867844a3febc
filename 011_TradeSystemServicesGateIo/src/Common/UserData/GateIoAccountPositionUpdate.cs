using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.GateIo.Common.UserData
{
    /// <summary>
    /// Обновление остатков из каналов <c>spot.balances</c> / <c>futures.balances</c>;
    /// <c>reason</c> — change_type (спот) или type (фьючерсы) первого элемента кадра.
    /// </summary>
    public sealed class GateIoAccountPositionUpdate(
        string eventType,
        long eventTime,
        string? reason,
        IReadOnlyList<IBalance> balances) : IAccountPositionUpdate
    {
        public string EventType { get; } = eventType;
        public long EventTime { get; } = eventTime;
        public long LastAccountUpdateTime => EventTime;
        public IReadOnlyList<IBalance> Balances { get; } = balances;
        public string? UpdateReason { get; } = reason;
    }
}
