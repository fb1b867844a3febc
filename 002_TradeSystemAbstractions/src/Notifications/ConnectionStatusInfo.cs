/*
 * Immutable record of one change in connection state for a named service. It carries the reconnect
 * attempt count, which defaults to 0, and an optional message, and every value is fixed when the
 * object is built.
 */
namespace TradeSystem.Abstractions.Notifications;

/// <summary>
/// Содержит информацию об изменении состояния соединения с биржей.
/// </summary>
public sealed class ConnectionStatusInfo
{
    public ConnectionState State { get; }
    public string ServiceName { get; }
    public int ReconnectAttempt { get; }
    public string? Message { get; }

    public ConnectionStatusInfo(
        ConnectionState state,
        string serviceName,
        int reconnectAttempt = 0,
        string? message = null)
    {
        State = state;
        ServiceName = serviceName;
        ReconnectAttempt = reconnectAttempt;
        Message = message;
    }
}
