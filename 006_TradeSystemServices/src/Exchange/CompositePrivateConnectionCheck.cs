using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Notifications;

namespace TradeSystem.Services.Exchange;

/// <summary>
/// Выполняет проверку готовности приватных соединений бирж.
/// отслеживает статус сервисов через IConnectionStatusNotifier и
/// предоставляет синхронную проверку без опроса через API.
/// </summary>
public sealed class CompositePrivateConnectionCheck : IPrivateConnectionCheck, IDisposable
{
    private readonly IDisposable _subscription;
    private readonly Dictionary<string, bool> _readyByExchange = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _trackedServices = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>
    /// Subscribes at construction; status events are handled for as long as the subscription lives,
    /// until Dispose.
    /// </summary>
    public CompositePrivateConnectionCheck(IConnectionStatusNotifier statusNotifier)
    {
        _subscription = statusNotifier.StatusChanges.Subscribe(OnStatusChanged);
    }

    public void TrackService(string exchangeId, string serviceName)
    {
        lock (_lock)
        {
            _trackedServices.Add(serviceName);
            // A tracked exchange starts not ready until a Connected or Disconnected event arrives for one
            // of its services.
            _readyByExchange[exchangeId] = false;
        }
    }

    public bool IsPrivateConnectionReady(string exchangeId)
    {
        lock (_lock)
        {
            // Exchanges never tracked count as ready, so callers are only held back by exchanges
            // registered through TrackService.
            return !_readyByExchange.TryGetValue(exchangeId, out var ready) || ready;
        }
    }

    private void OnStatusChanged(ConnectionStatusInfo info)
    {
        // Disconnected also marks the exchange ready: the check waits for the first outcome, not for
        // success.
        if (info.State != ConnectionState.Connected && info.State != ConnectionState.Disconnected)
        {
            return;
        }

        lock (_lock)
        {
            if (!_trackedServices.Contains(info.ServiceName))
            {
                return;
            }

            // The exchange id is taken from the service name up to the first space, e.g. "Binance
            // Futures" gives "Binance"; it must match the id passed to TrackService.
            var exchangeId = info.ServiceName.Split(' ')[0];
            _readyByExchange[exchangeId] = true;
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
    }
}
