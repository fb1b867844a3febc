/*
 * Bridges a private WebSocket client to Rx streams of execution reports and account position
 * updates for MEXC spot. Subscribing to either stream registers handlers for the matching client
 * topics on first use and creates a shared Subject. Each handler deserializes JSON, maps it to a
 * domain update and pushes it into the current Subject. One subscriber counter, guarded by
 * `_lock`, covers both streams. When it reaches zero, or on Dispose, every handler is unregistered
 * and both Subjects are completed and discarded, and the next subscription registers them again.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Spot.UserData;
using TradeSystem.Services.Mexc.Spot.UserData.Dto;
using TradeSystem.Services.Mexc.Spot.UserData.Mapping;

namespace TradeSystem.Services.Mexc.Spot.UserData;

/// <summary>
/// Spot user data stream service for MEXC.
/// Manages private WebSocket connection and provides Observable streams for user events.
/// </summary>
public sealed class MexcSpotUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
{
    private readonly MexcSpotPrivateWebSocketClient _wsClient;
    private readonly ILogger<MexcSpotUserDataStreamService> _logger;
    /// <summary>
    /// Guards the Subjects, the handler fields, the subscriber count and the disposed flag, which
    /// the handlers, subscribe lambdas and disposals may touch from different threads.
    /// </summary>
    private readonly object _lock = new();
    
    /// <summary>
    /// Created lazily by the first subscriber and set back to null by CleanupSubjects. Handlers
    /// drop messages while it is null.
    /// </summary>
    private Subject<IExecutionReport>? _executionReportSubject;
    private Subject<IAccountPositionUpdate>? _accountPositionSubject;
    /// <summary>
    /// A non-null value marks that the order and deal topics are registered. The same delegate
    /// instance is later passed to Unsubscribe.
    /// </summary>
    private Action<string>? _orderHandler;
    private Action<string>? _accountHandler;
    /// <summary>
    /// Shared by both stream kinds, so two execution subscribers plus one account subscriber count
    /// as 3.
    /// </summary>
    private int _subscriberCount = 0;
    private bool _disposed = false;

    /// <summary>
    /// Gets the exchange identifier.
    /// </summary>
    public string ExchangeId => "mexc";

    /// <summary>
    /// Initializes a new instance of the <see cref="MexcSpotUserDataStreamService"/> class.
    /// </summary>
    /// <param name="wsClient">The private WebSocket client.</param>
    /// <param name="logger">The logger.</param>
    public MexcSpotUserDataStreamService(
        MexcSpotPrivateWebSocketClient wsClient,
        ILogger<MexcSpotUserDataStreamService> logger)
    {
        _wsClient = wsClient;
        _logger = logger;
        _logger.LogInformation("Constructing MexcSpotUserDataStreamService");
    }

    /// <summary>
    /// Subscribes to execution reports (order fills, status updates).
    /// Interface method for IUserDataStreamService.
    /// </summary>
    /// <returns>Observable sequence of execution reports.</returns>
    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        _logger.LogInformation("SubscribeExecutionReports called");
        // Observable.Create runs this lambda once per Subscribe call, so each subscriber
        // increments the count and gets its own disposal.
        return Observable.Create<IExecutionReport>(observer =>
        {
            // Handlers are registered before the Subject exists. Order or deal messages arriving
            // in between hit the null check in the handler and are dropped.
            EnsureOrderHandlers();

            lock (_lock)
            {
                _subscriberCount++;
                if (_executionReportSubject == null)
                {
                    _executionReportSubject = new Subject<IExecutionReport>();
                }
            }

            // Attaches the observer outside the lock. The Subject fans each OnNext out to every
            // attached observer.
            var disposable = _executionReportSubject!.Subscribe(observer);
            
            // Detaching the observer first and then decrementing means the last disposal detaches
            // before the Subjects are completed.
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                _logger.LogInformation("SubscribeExecutionReports: Disposing subscription");
                disposable.Dispose();
                DecrementSubscriberCount();
            });
        });
    }

    /// <summary>
    /// Subscribes to account position updates (balance changes).
    /// Interface method for IUserDataStreamService.
    /// </summary>
    /// <returns>Observable sequence of account position updates.</returns>
    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
    {
        _logger.LogInformation("SubscribeAccountPositions called");
        return Observable.Create<IAccountPositionUpdate>(observer =>
        {
            EnsureAccountHandler();

            lock (_lock)
            {
                _subscriberCount++;
                if (_accountPositionSubject == null)
                {
                    _accountPositionSubject = new Subject<IAccountPositionUpdate>();
                }
            }

            var disposable = _accountPositionSubject!.Subscribe(observer);
            
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                _logger.LogInformation("SubscribeAccountPositions: Disposing subscription");
                disposable.Dispose();
                DecrementSubscriberCount();
            });
        });
    }

    /// <summary>
    /// MEXC Spot V3 does not provide balance updates via WebSocket.
    /// Returns an empty observable.
    /// </summary>
    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates()
    {
        // Observable.Empty completes immediately without emitting, so subscribers see an instant
        // OnCompleted.
        return Observable.Empty<IBalanceUpdate>();
    }

    /// <summary>
    /// MEXC Spot does not support list status updates.
    /// Returns an empty observable.
    /// </summary>
    public IObservable<IListStatusUpdate> SubscribeListStatus()
    {
        return Observable.Empty<IListStatusUpdate>();
    }

    private void EnsureOrderHandlers()
    {
        lock (_lock)
        {
            // Makes registration idempotent between cleanups and skips it entirely once the
            // service is disposed.
            if (_disposed || _orderHandler != null)
            {
                return;
            }

            // Create and register handlers (only once)
            _orderHandler = HandleOrderMessage;
            _wsClient.Subscribe("spot@private.orders.v3.api.pb", _orderHandler);
            // Deal messages feed the same execution-report Subject as order messages. The method
            // group produces delegates that compare equal, which lets CleanupSubjects remove it by
            // passing the method group again.
            _wsClient.Subscribe("spot@private.deals.v3.api.pb", HandleDealMessage);
            _logger.LogInformation("User data stream service subscribed to MEXC private order and deal topics");
        }
    }

    private void EnsureAccountHandler()
    {
        lock (_lock)
        {
            if (_disposed || _accountHandler != null)
            {
                return;
            }

            _accountHandler = HandleAccountMessage;
            _wsClient.Subscribe("spot@private.account.v3.api.pb", _accountHandler);
            _logger.LogInformation("User data stream service subscribed to MEXC private account topic");
        }
    }

    private void HandleOrderMessage(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<MexcSpotPrivateOrderDto>(json);
            // Messages that fail to deserialize to an object, or that lack an order Id, are
            // ignored silently.
            if (dto == null || string.IsNullOrEmpty(dto.Id))
                return;

            // The Subject reference is read under the lock but OnNext is called outside it, so
            // observer callbacks never run while `_lock` is held.
            Subject<IExecutionReport>? subject = null;
            lock (_lock)
            {
                subject = _executionReportSubject;
            }
            if (subject == null)
            {
                return;
            }

            var update = MexcSpotExecutionReportMapper.Map(dto);
            // The mapper may return null, in which case nothing is emitted.
            if (update != null)
            {
                _logger.LogInformation(
                    "Order message mapped and emitted: OrderId={OrderId}, Symbol={Symbol}, Side={Side}, Status={Status}",
                    update.OrderId, update.Symbol, update.Side, update.OrderStatus);
                subject.OnNext(update);
            }
        }
        catch (Exception ex)
        {
            // Only the first 200 characters are logged, so a 350-character message logs characters
            // 0–199. Exceptions are swallowed so one bad message doesn't break the client's
            // dispatch.
            _logger.LogError(ex, "Error handling order message. JSON: {Json}", json.Length > 200 ? json.Substring(0, 200) : json);
        }
    }

    private void HandleDealMessage(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<MexcSpotPrivateDealDto>(json);
            // Deals are keyed by OrderId rather than Id. A deal without one is skipped.
            if (dto == null || string.IsNullOrEmpty(dto.OrderId))
                return;

            Subject<IExecutionReport>? subject = null;
            lock (_lock)
            {
                subject = _executionReportSubject;
            }
            if (subject == null)
            {
                return;
            }

            // Create minimal ExecutionReport from deal (for fill tracking)
            var update = MexcSpotExecutionReportMapper.MapFromDeal(dto);
            if (update != null)
            {
                _logger.LogInformation(
                    "Deal message mapped and emitted: OrderId={OrderId}, Symbol={Symbol}, Quantity={Quantity}, Price={Price}",
                    update.OrderId, update.Symbol, update.LastExecutedQuantity, update.LastExecutedPrice);
                subject.OnNext(update);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling deal message. JSON: {Json}", json.Length > 200 ? json.Substring(0, 200) : json);
        }
    }

    private void HandleAccountMessage(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<MexcSpotPrivateAccountDto>(json);
            if (dto == null || string.IsNullOrEmpty(dto.VcoinName))
                return;

            Subject<IAccountPositionUpdate>? subject = null;
            lock (_lock)
            {
                subject = _accountPositionSubject;
            }
            if (subject == null)
            {
                return;
            }

            // Unlike the other two handlers, there is no null check on the mapper result before
            // emitting.
            var update = MexcSpotAccountPositionMapper.MapFromPrivate(dto);
            _logger.LogDebug("Balance update received: Asset={Asset}", dto.VcoinName);
            subject.OnNext(update);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling account message. JSON: {Json}", json.Length > 200 ? json.Substring(0, 200) : json);
        }
    }

    private void DecrementSubscriberCount()
    {
        lock (_lock)
        {
            _subscriberCount--;
            _logger.LogDebug("Subscriber disposed, count: {Count}", _subscriberCount);
            
            // Using <= 0 also triggers cleanup if the count ever goes negative. For example, with
            // counts 3 → 2 → 1 → 0, cleanup runs on the third disposal, completing both streams
            // even if the remaining subscriber was of the other kind.
            if (_subscriberCount <= 0)
            {
                _logger.LogInformation("No more subscribers remaining - cleaning up subjects and handlers, disposing WebSocket connection");
                // Clean up subjects when last subscriber disconnects
                CleanupSubjects();
            }
        }
    }

    /// <summary>
    /// Callers hold `_lock` when calling this. Clearing the handler fields lets the Ensure methods
    /// register afresh on a later subscription.
    /// </summary>
    private void CleanupSubjects()
    {
        // Unsubscribe handlers
        if (_orderHandler != null)
        {
            _wsClient.Unsubscribe("spot@private.orders.v3.api.pb", _orderHandler);
            _wsClient.Unsubscribe("spot@private.deals.v3.api.pb", HandleDealMessage);
            _orderHandler = null;
        }
        if (_accountHandler != null)
        {
            _wsClient.Unsubscribe("spot@private.account.v3.api.pb", _accountHandler);
            _accountHandler = null;
        }

        // Dispose subjects
        _executionReportSubject?.OnCompleted();
        // Observers receive OnCompleted before the Subject is disposed. Nulling it afterwards
        // makes the next subscriber create a new one.
        _executionReportSubject?.Dispose();
        _executionReportSubject = null;

        _accountPositionSubject?.OnCompleted();
        _accountPositionSubject?.Dispose();
        _accountPositionSubject = null;
    }

    /// <summary>
    /// Forces reconnection of the WebSocket connection.
    /// Reconnects all active data feeds while preserving subscriptions.
    /// </summary>
    public Task ReconnectAsync()
    {
        _logger.LogInformation("ReconnectAsync called on MEXC user data stream - forcing WebSocket reconnection");
        
        lock (_lock)
        {
            // After disposal, reconnect requests are ignored and report immediate completion.
            if (_disposed)
            {
                return Task.CompletedTask;
            }
        }

        // Delegate to the underlying WebSocket client
        _wsClient.ForceReconnect();
        
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // This unlocked check only short-circuits repeat calls. The flag is set under the lock
        // below.
        if (_disposed) return;

        lock (_lock)
        {
            // The flag is set before cleanup, so later Ensure calls return without re-registering
            // handlers on the client.
            _disposed = true;
            _logger.LogInformation("Disposing MEXC user data stream service");
            CleanupSubjects();
        }
    }
}
