namespace TradeSystem.Abstractions.Notifications;

/// <summary>
/// Состояние подключения
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// Reconnected is a one-time signal that follows Reconnecting. Consumers should treat it as a
    /// cue to reload state, after which the status is Connected.
    /// </summary>
    Connected,      // WebSocket подключен
    Reconnecting,   // WebSocket пытается переподключиться
    Reconnected,    // WebSocket переподключился (одноразовый сигнал)
    Disconnected,   // WebSocket не подключен
}
