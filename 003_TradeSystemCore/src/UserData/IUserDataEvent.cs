namespace TradeSystem.Core.UserData;

/// <summary>
/// Base interface for user data stream events
/// </summary>
public interface IUserDataEvent
{
    /// <summary>
    /// Event type identifier
    /// </summary>
    string EventType { get; }

    /// <summary>
    /// Event time in Unix milliseconds
    /// </summary>
    long EventTime { get; }
}
