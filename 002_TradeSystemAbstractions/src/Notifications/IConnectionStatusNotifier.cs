namespace TradeSystem.Abstractions.Notifications;

/// <summary>
/// Уведомления о состоянии подключения к бирже
/// </summary>
public interface IConnectionStatusNotifier
{
    /// <summary>
    /// Поток изменений статуса подключения
    /// </summary>
    IObservable<ConnectionStatusInfo> StatusChanges { get; }

    /// <summary>
    /// Уведомить об изменении статуса подключения
    /// </summary>
    void Notify(ConnectionStatusInfo status);
}
