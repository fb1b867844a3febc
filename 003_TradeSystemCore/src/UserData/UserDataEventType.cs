namespace TradeSystem.Core.UserData;

/// <summary>
/// Event type texts of user-data events (<see cref="IUserDataEvent.EventType"/>).
/// </summary>
public static class UserDataEventType
{
    public const string OutboundAccountPosition = "outboundAccountPosition";
}
