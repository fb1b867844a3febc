using System.Reactive.Subjects;
using TradeSystem.Abstractions.Notifications;

namespace TradeSystem.Services.Notifications;

/// <summary>
/// Рассылает изменения статуса подключения всем подписчикам через Subject.
/// </summary>
public sealed class ConnectionStatusNotifier : IConnectionStatusNotifier, IDisposable
{
    private readonly Subject<ConnectionStatusInfo> _statusChanges = new();

    public IObservable<ConnectionStatusInfo> StatusChanges => _statusChanges;

    public void Notify(ConnectionStatusInfo status)
    {
        _statusChanges.OnNext(status);
    }

    public void Dispose()
    {
        // The container disposes it once for each name it is registered under.
        if (_statusChanges.IsDisposed) return;
        _statusChanges.OnCompleted();
        _statusChanges.Dispose();
    }
}
