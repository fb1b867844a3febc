/*
 * Shares one private websocket subscription to Bybit spot order updates among any number of
 * execution-report subscribers, tracked by a reference count under a single lock. Each
 * subscription raises the count, opens the websocket feed if none exists and attaches to a lazily
 * created Subject. Incoming order messages are deserialized, mapped row by row into execution
 * reports and pushed into that Subject. When the count reaches zero, or on Dispose, the feed is
 * closed and the Subject is completed and dropped, so a later subscriber starts a fresh feed.
 * Position, balance and list-status streams are always empty.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using Bybit.Payloads;
using static App.Text.StringTable;

namespace TradeSystem.Services.Bybit.Spot.UserData;

/// <summary>
/// Bybit Spot user data stream — subscribes to the private Bybit V5 Websocket order topic with real-time updates.
/// </summary>
public sealed class BybitSpotUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream
{
    private const string _topicOrder = "order.spot";

    private readonly BybitPrivateWebSocketClient _wsClient;
    private readonly ILogger<BybitSpotUserDataStreamService> _logger;
    private readonly object _lock = new();

    private Subject<IExecutionReport> _executionReportSubject;
    private IDisposable _wsSubscription;
    private int _refCount;
    private bool _disposed;

    public BybitSpotUserDataStreamService(
        BybitPrivateWebSocketClient wsClient,
        ILogger<BybitSpotUserDataStreamService> logger)
    {
        _wsClient = wsClient;
        _logger = logger;
        _logger.LogInformation(GetString38());
    }

    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        _logger.LogInformation(GetString39());
        // Nothing happens until an observer subscribes, and each subscription to the returned
        // observable counts as a separate subscriber.
        return Observable.Create<IExecutionReport>(observer =>
        {
            // The field is passed by ref so SubscribeInternal can create the shared Subject and
            // store it back into the field.
            var subscription = SubscribeInternal(ref _executionReportSubject, observer, GetString49());
            return Disposable.Create(() =>
            {
                _logger.LogInformation(GetString226());
                subscription.Dispose();
                // The observer is detached before the count drops, so when this was the last one
                // the Subject completes with no observer left on it.
                OnSubscriberDisposed();
            });
        });
    }

    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
        => Observable.Empty<IAccountPositionUpdate>();

    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates()
        => Observable.Empty<IBalanceUpdate>();

    public IObservable<IListStatusUpdate> SubscribeListStatus()
        => Observable.Empty<IListStatusUpdate>();

    private IDisposable SubscribeInternal<T>(ref Subject<T> subject, IObserver<T> observer, string typeName)
    {
        lock (_lock)
        {
            _refCount++;

            // Runs under the lock after the count rises, so a last subscriber leaving cannot close
            // the feed under this one; it does nothing once a subscription exists or after disposal.
            EnsureWsSubscription();

            // Null on first use, and again after cleanup has cleared it.
            if (subject == null)
            {
                subject = new Subject<T>();
            }

            _logger.LogDebug(GetString40(), typeName, _refCount);
            return subject.Subscribe(observer);
        }
    }

    private void EnsureWsSubscription()
    {
        // The lock is re-entrant for the same thread, so this nested acquisition when called from
        // SubscribeInternal does not block.
        lock (_lock)
        {
            if (_disposed || _wsSubscription != null)
            {
                return;
            }

            _logger.LogInformation(GetString41());
            _wsSubscription = _wsClient.Subscribe(GetString42(), OnRawOrderMessage);
        }
    }

    private void OnRawOrderMessage(string jsonPayload)
    {
        try
        {
            var response = JsonSerializer.Deserialize<OrderMessage>(jsonPayload);
            if (response?.Data == null || response.Data.Count == 0)
            {
                return;
            }

            Subject<IExecutionReport> subject;
            // Only the field read is locked; OnNext runs outside the lock so observer code never
            // executes while the lock is held.
            lock (_lock)
            {
                subject = _executionReportSubject;
            }

            if (subject == null) return;

            foreach (var dto in response.Data)
            {
                var update = OrderUpdateMapper.ToOrderUpdate(dto);
                // Rows for which the mapper returns null are skipped without logging.
                if (update != null)
                {
                    _logger.LogInformation(GetString43(), update.OrderId, update.Symbol, update.Side, update.OrderStatus);
                    subject.OnNext(update);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including malformed JSON, is logged and swallowed so it does not escape
            // into the websocket client's callback.
            _logger.LogError(ex, GetString44());
        }
    }

    private void OnSubscriberDisposed()
    {
        lock (_lock)
        {
            _refCount--;
            _logger.LogDebug(GetString45(), _refCount);

            if (_refCount <= 0)
            {
                _logger.LogInformation(GetString46());
                CleanupWsSubscription();
            }
        }
    }

    private void CleanupWsSubscription()
    {
        // Takes no lock itself; both callers already hold _lock.
        _wsSubscription?.Dispose();
        _wsSubscription = null;

        // Completing before disposing lets observers that are still attached, as on Dispose, see
        // the end of the stream.
        _executionReportSubject?.OnCompleted();
        _executionReportSubject?.Dispose();
        _executionReportSubject = null;
    }

    public string ExchangeId => GetString0();

    public Task ReconnectAsync()
    {
        _logger.LogInformation(GetString47());
        lock (_lock)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }
        }

        // Runs outside the lock, so the disposed check above is only a snapshot taken before the
        // call.
        _wsClient.ForceReconnect();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // This unlocked read only short-cuts repeated calls; the flag itself is set inside the
        // lock.
        if (_disposed)
        {
            return;
        }

        lock (_lock)
        {
            _disposed = true;
            _logger.LogInformation(GetString48());
            CleanupWsSubscription();
        }
    }
}
