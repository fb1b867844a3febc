using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData;

/// <summary>
/// Bitget USDT-futures account balance update (IAccountPositionUpdate), from the account channel.
/// </summary>
public sealed class BitgetUsdtFuturesAccountPositionUpdate(long eventTime, IReadOnlyList<IBalance> balances)
    : IAccountPositionUpdate
{
    public string EventType => UserDataEventType.OutboundAccountPosition;

    public long EventTime => eventTime;

    /// <summary>Same as the event time.</summary>
    public long LastAccountUpdateTime => eventTime;

    public IReadOnlyList<IBalance> Balances => balances;
}
