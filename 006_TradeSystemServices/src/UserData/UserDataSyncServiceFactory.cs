/*
 * Connects user-data streams and open-order loaders, each registered per market type, to one
 * active-order store. StartAll subscribes every registered stream; each execution report goes to
 * the injected processExecutionReport callback with its market type and, if that succeeds, to
 * ExecutionReportProcessed. Start also fills the store from every loader, and the reload methods
 * later refresh one exchange or one symbol. The lists and the running flag share one lock, and
 * loaders are copied out of it before any await.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.UserData;

/// <summary>
/// Keeps the active-order store in step with the exchanges: while running it hands every execution
/// report of the registered user-data streams to <c>processExecutionReport</c> (the composition
/// passes the active-order sync use case) and then raises <see cref="ExecutionReportProcessed"/>;
/// open orders come from the registered loaders through REST.
/// </summary>
public sealed class UserDataSyncServiceFactory : IUserDataSyncServiceFactory
{
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly Action<IExecutionReport, MarketType> _processExecutionReport;
    private readonly ILogger<UserDataSyncServiceFactory> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Registered streams stay in this list across StopAll, so a later StartAll subscribes them
    /// again.
    /// </summary>
    private readonly List<(MarketType MarketType, IUserDataStreamService Service)> _streams = new();
    private readonly List<(MarketType MarketType, IOpenOrdersLoader Loader)> _loaders = new();
    /// <summary>
    /// Holds only the subscriptions of the current run; StopAll empties it.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();
    private bool _isRunning;

    public event Action<IExecutionReport>? ExecutionReportProcessed;

    public UserDataSyncServiceFactory(
        IActiveOrderStore activeOrderStore,
        Action<IExecutionReport, MarketType> processExecutionReport,
        ILogger<UserDataSyncServiceFactory> logger)
    {
        _activeOrderStore = activeOrderStore;
        _processExecutionReport = processExecutionReport;
        _logger = logger;
    }

    public bool IsRunning
    {
        get { lock (_sync) return _isRunning; }
    }

    public void Register(MarketType marketType, IUserDataStreamService service)
    {
        lock (_sync)
        {
            _streams.Add((marketType, service));
            // A stream registered while running is subscribed at once.
            if (_isRunning)
                _subscriptions.Add(Subscribe(marketType, service));
        }
    }

    public void RegisterOpenOrdersLoader(MarketType marketType, IOpenOrdersLoader loader)
    {
        lock (_sync)
        {
            _loaders.Add((marketType, loader));
        }
    }

    public void StartAll()
    {
        lock (_sync)
        {
            // Calling StartAll again while running adds no second subscription per stream.
            if (_isRunning)
                return;

            foreach (var (marketType, service) in _streams)
                _subscriptions.Add(Subscribe(marketType, service));
            _isRunning = true;
        }

        _logger.LogInformation("User data sync started: {Count} streams", _streams.Count);
    }

    /// <summary>
    /// Subscribes the streams and then loads the open orders of every loader into the store.
    /// </summary>
    public async Task Start(CancellationToken cancellationToken = default)
    {
        StartAll();

        // Loaders run one after another; a failing loader is logged and skipped, while
        // cancellation ends the whole call.
        foreach (var (_, loader) in SnapshotLoaders())
        {
            try
            {
                // Loads with no symbol and merges through AddOrUpdate, so orders already in the
                // store but absent here stay.
                var orders = await loader.LoadOpenOrders(null, cancellationToken).ConfigureAwait(false);
                foreach (var order in orders)
                    _activeOrderStore.AddOrUpdate(order);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Open orders load failed: {MarketType}", loader.MarketType);
            }
        }
    }

    public void StopAll()
    {
        List<IDisposable> subscriptions;
        lock (_sync)
        {
            if (!_isRunning)
                return;

            // Subscriptions are copied and cleared under the lock, then disposed outside it, so
            // disposal never runs while the lock is held.
            subscriptions = _subscriptions.ToList();
            _subscriptions.Clear();
            _isRunning = false;
        }

        foreach (var subscription in subscriptions)
            subscription.Dispose();
        _logger.LogInformation("User data sync stopped");
    }

    /// <summary>
    /// Replaces the exchange's orders in the store with those the loaders return now.
    /// </summary>
    public async Task ReloadOpenOrdersForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // All loaders are read before the store changes, so a loader that throws ends the call
        // with the store as it was.
        var loaded = new List<ActiveOrder>();
        foreach (var (_, loader) in SnapshotLoaders())
        {
            var orders = await loader.LoadOpenOrders(null, cancellationToken).ConfigureAwait(false);
            // Loaders of every market type are asked; the exchange match ignores case.
            loaded.AddRange(orders.Where(o => string.Equals(o.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase)));
        }

        // Removing first and then adding leaves the store holding exactly the loaded orders of
        // this exchange; orders of other exchanges are untouched.
        _activeOrderStore.RemoveByExchange(exchangeId);
        foreach (var order in loaded)
            _activeOrderStore.AddOrUpdate(order);

        _logger.LogInformation("Open orders reloaded: {ExchangeId}, {Count}", exchangeId, loaded.Count);
    }

    public async Task LoadOpenOrdersForSymbol(
        string exchangeId,
        MarketType marketType,
        string symbol,
        CancellationToken cancellationToken = default)
    {
        foreach (var (loaderMarket, loader) in SnapshotLoaders())
        {
            // Only loaders registered for the requested market type are asked.
            if (loaderMarket != marketType)
                continue;

            var orders = await loader.LoadOpenOrders(symbol, cancellationToken).ConfigureAwait(false);
            foreach (var order in orders)
            {
                // Orders are only added or updated here; ones that no longer exist stay in the
                // store.
                if (string.Equals(order.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase))
                    _activeOrderStore.AddOrUpdate(order);
            }
        }
    }

    public void Dispose()
    {
        StopAll();
    }

    private IDisposable Subscribe(MarketType marketType, IUserDataStreamService service)
    {
        return service.SubscribeExecutionReports().Subscribe(
            report =>
            {
                // Keeps an exception from the callback or a handler from propagating into the
                // stream's producer; it is logged with the report's order id and symbol.
                try
                {
                    _processExecutionReport(report, marketType);
                    // Raised only after processing returns normally.
                    ExecutionReportProcessed?.Invoke(report);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Execution report processing failed: {OrderId} {Symbol}", report.OrderId, report.Symbol);
                }
            },
            ex => _logger.LogWarning(ex, "User data stream ended with an error: {MarketType}", marketType));
    }

    /// <summary>
    /// Returns a copy so callers can await loaders without holding the lock, and registrations made
    /// meanwhile do not disturb their loop.
    /// </summary>
    private List<(MarketType MarketType, IOpenOrdersLoader Loader)> SnapshotLoaders()
    {
        lock (_sync)
        {
            return _loaders.ToList();
        }
    }
}
