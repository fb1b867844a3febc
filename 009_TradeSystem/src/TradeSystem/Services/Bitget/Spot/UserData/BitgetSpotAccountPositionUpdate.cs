using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Bitget.Spot.UserData;

/// <summary>
/// Bitget spot 계정 잔고 갱신 이벤트(IAccountPositionUpdate).
/// </summary>
public sealed class BitgetSpotAccountPositionUpdate(long eventTime, IReadOnlyList<IBalance> balances)
    : IAccountPositionUpdate
{
    public string EventType => UserDataEventType.OutboundAccountPosition;

    public long EventTime => eventTime;

    /// <summary>이벤트 시각과 동일.</summary>
    public long LastAccountUpdateTime => eventTime;

    public IReadOnlyList<IBalance> Balances => balances;
}
