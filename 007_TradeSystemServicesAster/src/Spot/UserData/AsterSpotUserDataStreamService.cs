/*
 * Exposes Aster spot private WebSocket events as Rx observables for execution reports and account
 * position updates. Each stream has a lazily created shared Subject, a subscriber count and a
 * WebSocket subscription. That subscription opens on the first subscriber and is disposed when the
 * count returns to zero, with all of this guarded by _sync. Incoming JSON is deserialized, mapped
 * and pushed to the current subject, and processing errors are logged with a truncated payload.
 * Balance and list-status streams are empty. Dispose ends both streams.
 */
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common.UserData;
using TradeSystem.Services.Aster.Spot.Account;

namespace TradeSystem.Services.Aster.Spot.UserData;

public sealed class AsterSpotUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
{
    public string ExchangeId => "Aster";

    private readonly AsterPrivateWebSocketClient _wsClient;
    private readonly ILogger<AsterSpotUserDataStreamService> _logger;

    private const string ExecutionEvent = "executionReport";
    private const string AccountEvent = "outboundAccountPosition";

    /// <summary>
    /// Guards both subjects, both WebSocket subscriptions and both counters; handlers also read the
    /// subjects under it.
    /// </summary>
    private readonly object _sync = new();

    private Subject<IExecutionReport>? _orderSubject;
    private IDisposable? _wsOrderSubscription;
    /// <summary>
    /// Number of live observers of the execution stream. When it reaches zero, the WebSocket
    /// subscription is released.
    /// </summary>
    private int _orderSubscriberCount;

    private Subject<IAccountPositionUpdate>? _accountSubject;
    private IDisposable? _wsAccountSubscription;
    private int _accountSubscriberCount;

    private bool _disposed;

    public AsterSpotUserDataStreamService(
        AsterPrivateWebSocketClient wsClient,
        ILogger<AsterSpotUserDataStreamService> logger)
    {
        _wsClient = wsClient;
        _logger = logger;

        _logger.LogInformation("[Service] [Aster] [Spot] [UserData] UserDataStreamService инициализирован");
    }

    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        // Observable.Create defers everything to subscription time, so calling this method alone
        // opens nothing.
        return Observable.Create<IExecutionReport>(observer =>
        {
            Subject<IExecutionReport> subject;

            lock (_sync)
            {
                // The subject survives when the count drops to zero, so later subscribers reuse
                // it; only the WebSocket subscription is torn down.
                _orderSubject ??= new Subject<IExecutionReport>();

                subject = _orderSubject;
                _orderSubscriberCount++;

                // ??= keeps exactly one WebSocket subscription for the event, however many
                // observers attach.
                _wsOrderSubscription ??= _wsClient.Subscribe(ExecutionEvent, OnExecutionReport);
            }

            // The observer is attached outside the lock, so a slow observer does not hold _sync.
            var subscription = subject.Subscribe(observer);

            return () =>
            {
                subscription.Dispose();

                lock (_sync)
                {
                    _orderSubscriberCount--;
                    if (_orderSubscriberCount <= 0)
                    {
                        // Clamps to zero so an extra dispose cannot leave a negative count that
                        // would delay the next teardown.
                        _orderSubscriberCount = 0;
                        _wsOrderSubscription?.Dispose();
                        _wsOrderSubscription = null;
                    }
                }
            };
        });
    }

    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
    {
        return Observable.Create<IAccountPositionUpdate>(observer =>
        {
            Subject<IAccountPositionUpdate> subject;

            lock (_sync)
            {
                _accountSubject ??= new Subject<IAccountPositionUpdate>();

                subject = _accountSubject;
                _accountSubscriberCount++;

                _wsAccountSubscription ??= _wsClient.Subscribe(AccountEvent, OnAccountPosition);
            }

            var subscription = subject.Subscribe(observer);

            return () =>
            {
                subscription.Dispose();

                lock (_sync)
                {
                    _accountSubscriberCount--;
                    if (_accountSubscriberCount <= 0)
                    {
                        _accountSubscriberCount = 0;
                        _wsAccountSubscription?.Dispose();
                        _wsAccountSubscription = null;
                    }
                }
            };
        });
    }

    /// <summary>
    /// These streams complete immediately on subscription because this service handles only the two
    /// events above.
    /// </summary>
    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() => Observable.Empty<IBalanceUpdate>();
    public IObservable<IListStatusUpdate> SubscribeListStatus() => Observable.Empty<IListStatusUpdate>();

    public Task ReconnectAsync()
    {
        _logger.LogInformation("[Service] [Aster] [Spot] [UserData] Принудительное переподключение");
        // ReconnectAsync does its work synchronously and returns an already completed task.
        _wsClient.ForceReconnect();
        return Task.CompletedTask;
    }

    private void OnExecutionReport(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<AsterSpotExecutionReportDto>(json);
            var report = AsterSpotUserDataMapper.Map(dto);
            if (report is null) return;

            Subject<IExecutionReport>? subject;
            // The subject is read under the lock and then used outside it. If Dispose has already
            // nulled it, the message is dropped.
            lock (_sync) subject = _orderSubject;
            if (subject is null) return;

            _logger.LogInformation(
                "[Service] [Aster] [Spot] [UserData] executionReport: OrderId={OrderId}, Symbol={Symbol}, Side={Side}, Status={Status}, Exec={Exec}, FillQty={FillQty}@{FillPx}",
                report.OrderId, report.Symbol, report.Side, report.OrderStatus, report.ExecutionType,
                report.LastExecutedQuantity, report.LastExecutedPrice);

            // OnNext runs on the WebSocket client's callback, outside the lock.
            subject.OnNext(report);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Service] [Aster] [Spot] [UserData] Ошибка обработки executionReport: {Preview}",
                json.Length > 300 ? json[..300] + "..." : json);
        }
    }

    private void OnAccountPosition(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<AsterSpotAccountPositionDto>(json);
            var update = AsterSpotUserDataMapper.Map(dto);
            if (update is null) return;

            Subject<IAccountPositionUpdate>? subject;
            lock (_sync) subject = _accountSubject;
            if (subject is null) return;

            _logger.LogInformation(
                "[Service] [Aster] [Spot] [UserData] outboundAccountPosition: Balances={Count}",
                update.Balances.Count);

            subject.OnNext(update);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Service] [Aster] [Spot] [UserData] Ошибка обработки outboundAccountPosition: {Preview}",
                json.Length > 300 ? json[..300] + "..." : json);
        }
    }

    /// <summary>
    /// _disposed makes repeated calls do nothing after the first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        lock (_sync)
        {
            // WebSocket subscriptions are released before the subjects are completed, so no new
            // events are routed in while observers are being ended.
            _wsOrderSubscription?.Dispose();
            _wsOrderSubscription = null;

            _wsAccountSubscription?.Dispose();
            _wsAccountSubscription = null;

            // OnCompleted tells every current observer the stream has ended before the subject is
            // disposed.
            _orderSubject?.OnCompleted();
            _orderSubject?.Dispose();
            _orderSubject = null;

            _accountSubject?.OnCompleted();
            _accountSubject?.Dispose();
            _accountSubject = null;
        }

        _logger.LogInformation("[Service] [Aster] [Spot] [UserData] Disposed");
    }
}
