/*
 * Turns private WebSocket messages for BingX USDT-M futures into two shared Rx streams: execution
 * reports and account/position updates. For each stream, the first observer creates one Subject
 * and one client subscription under _sync. Observers are counted, and the client subscription is
 * dropped when the count reaches zero. Incoming JSON is deserialized and mapped, order events are
 * deduplicated per order id, and the result is pushed to the current subject. Dispose removes both
 * client subscriptions and completes the subjects. Balance and list-status streams are always
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.BingX.UsdtFutures.UserData;

/// <summary>
/// User Data Stream сервис для BingX USDT-M фьючерсов.
/// Получает приватные данные WebSocket через BingXPrivateWebSocketClient.
/// </summary>
public sealed class BingXUsdtFuturesUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
{
    // Dedup: ORDER_TRADE_UPDATE может прийти несколько раз с одинаковыми данными
    private readonly Dictionary<long, (OrderStatus Status, ExecutionType Exec, decimal Filled, long Time)> _lastOrderEvent = new();
    // BingX WebSocket event types
    private const string OrdersEvent = "ORDER_TRADE_UPDATE";
    private const string AccountEvent = "ACCOUNT_UPDATE";

    private readonly Common.UserData.BingXPrivateWebSocketClient _wsClient;
    private readonly ILogger<BingXUsdtFuturesUserDataStreamService> _logger;

    public string ExchangeId => "BingX";

    // Subjects
    private readonly object _sync = new();
    /// <summary>
    /// Shared by every order observer. The client subscription in _wsOrderSubscription exists only
    /// while _orderSubscriberCount is above zero.
    /// </summary>
    private System.Reactive.Subjects.Subject<IExecutionReport>? _orderSubject;
    private IDisposable? _wsOrderSubscription;
    private int _orderSubscriberCount;

    private System.Reactive.Subjects.Subject<IAccountPositionUpdate>? _accountSubject;
    private IDisposable? _wsAccountSubscription;
    private int _accountSubscriberCount;

    /// <summary>
    /// Makes a second Dispose call return at once.
    /// </summary>
    private bool _disposed;

    public BingXUsdtFuturesUserDataStreamService(
        Common.UserData.BingXPrivateWebSocketClient wsClient,
        ILogger<BingXUsdtFuturesUserDataStreamService> logger)
    {
        _wsClient = wsClient;
        _logger = logger;

        _logger.LogInformation("[Service] [BingX] [Swap] [UserData] UserDataStreamService инициализирован");
    }

    // ── Order updates ────────────────────────────────────────────────

    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        _logger.LogInformation("[Service] [BingX] [Swap] [UserData] SubscribeExecutionReports запрошен");

        // The body runs once per Subscribe on the returned observable. With two observers the
        // count is 2 and there is one client subscription. Disposing the first leaves the count at
        // 1 and keeps the feed. Disposing the second brings it to 0 and unsubscribes from the
        // client.
        return Observable.Create<IExecutionReport>(observer =>
        {
            System.Reactive.Subjects.Subject<IExecutionReport> subject;
            lock (_sync)
            {
                // The subject outlives its last observer. A later subscriber reuses it, and the
                // new client subscription feeds that same subject. Only Dispose clears it.
                _orderSubject ??= new System.Reactive.Subjects.Subject<IExecutionReport>();
                subject = _orderSubject;

                _orderSubscriberCount++;
                if (_wsOrderSubscription == null)
                {
                    _wsOrderSubscription = _wsClient.Subscribe(OrdersEvent, OnOrderMessage);
                }
            }

            // Subscription happens after the lock is released. Messages the client delivers before
            // this line reach the subject but not this observer.
            var subscription = subject.Subscribe(observer);

            return () =>
            {
                subscription.Dispose();
                lock (_sync)
                {
                    _orderSubscriberCount--;
                    // Resetting to 0 keeps an extra unsubscribe from driving the count negative,
                    // which would stop the next subscriber from opening a client subscription.
                    if (_orderSubscriberCount <= 0)
                    {
                        _orderSubscriberCount = 0;
                        _wsOrderSubscription?.Dispose();
                        _wsOrderSubscription = null;
                        _logger.LogInformation("[Service] [BingX] [Swap] [UserData] OrderUpdate подписка отменена");
                    }
                }
            };
        });
    }

    // ── Account updates ──────────────────────────────────────────────

    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
    {
        _logger.LogInformation("[Service] [BingX] [Swap] [UserData] SubscribeAccountPositions запрошен");

        // Uses the same lazy, reference-counted pattern as SubscribeExecutionReports, with its own
        // subject, counter and client subscription.
        return Observable.Create<IAccountPositionUpdate>(observer =>
        {
            System.Reactive.Subjects.Subject<IAccountPositionUpdate> subject;
            lock (_sync)
            {
                _accountSubject ??= new System.Reactive.Subjects.Subject<IAccountPositionUpdate>();
                subject = _accountSubject;

                _accountSubscriberCount++;
                if (_wsAccountSubscription == null)
                {
                    _wsAccountSubscription = _wsClient.Subscribe(AccountEvent, OnAccountMessage);
                }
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
                        _logger.LogInformation("[Service] [BingX] [Swap] [UserData] Account подписка отменена");
                    }
                }
            };
        });
    }

    /// <summary>
    /// Completes at once with no items. Balances reach callers only inside the
    /// IAccountPositionUpdate values from SubscribeAccountPositions.
    /// </summary>
    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() =>
        Observable.Empty<IBalanceUpdate>();

    public IObservable<IListStatusUpdate> SubscribeListStatus() =>
        Observable.Empty<IListStatusUpdate>();

    /// <summary>
    /// Returns as soon as ForceReconnect returns. Existing observers and client subscriptions are
    /// left as they are.
    /// </summary>
    public Task ReconnectAsync()
    {
        _wsClient.ForceReconnect();
        return Task.CompletedTask;
    }

    // ── Private helpers ──────────────────────────────────────────────

    private void OnOrderMessage(string json)
    {
        try
        {
            // The raw payload is logged with at most 500 characters kept, plus "...".
            _logger.LogInformation("[BXP] [BingX] [Swap] [UserData] ORDER_TRADE_UPDATE raw: {Preview}", json.Length > 500 ? json[..500] + "..." : json);
            var wsMessage = JsonSerializer.Deserialize<Dto.BingXUsdtFuturesOrderWsMessage>(json);
            // Messages with no Order payload are dropped without logging.
            if (wsMessage?.Order == null)
            {
                return;
            }

            System.Reactive.Subjects.Subject<IExecutionReport>? subject;
            // The subject is read under the lock but used outside it, so OnNext never runs while
            // holding _sync. When no one has subscribed, or after Dispose, the subject is null and
            // the message is discarded.
            lock (_sync)
                subject = _orderSubject;

            if (subject == null)
            {
                return;
            }

            // A null result from the mapper means nothing is emitted for this message.
            var report = Mapping.BingXUsdtFuturesOrderWsMapper.Map(wsMessage);
            if (report == null)
                return;

            // Dedup: BingX ORDER_TRADE_UPDATE может прийти несколько раз с одинаковыми данными
            var eventKey = (report.OrderStatus, report.ExecutionType, report.CumulativeFilledQuantity, report.TransactionTime);
            lock (_sync)
            {
                // A message is skipped when its status, execution type, cumulative fill and
                // transaction time all equal the last ones stored for the same order id. For
                // example, a second PartiallyFilled/Trade/0.5/1000 event is skipped. A later event
                // with cumulative 0.8 differs and is emitted.
                if (_lastOrderEvent.TryGetValue(report.OrderId, out var prev)
                    && prev.Status == eventKey.OrderStatus && prev.Exec == eventKey.ExecutionType
                    && prev.Filled == eventKey.CumulativeFilledQuantity && prev.Time == eventKey.TransactionTime)
                {
                    return;
                }
                // Очищаем старые записи (ордера, которые больше не обновляются)
                if (_lastOrderEvent.Count > 1000)
                    _lastOrderEvent.Clear();
                // Once the dictionary holds more than 1000 orders, it is cleared before this
                // store, so it never holds more than 1001 entries. After a clear, the next message
                // for any order counts as new.
                _lastOrderEvent[report.OrderId] = eventKey;
            }

            _logger.LogInformation(
                "[Service] [BingX] [Swap] [UserData] Эмит ExecutionReport: OrderId={OrderId}, Symbol={Symbol}, Status={Status}, ExecType={ExecType}, FillPx={FillPx}, FillQty={FillQty}, CumQty={CumQty}, Rp={Rp}",
                report.OrderId, report.Symbol, report.OrderStatus, report.ExecutionType,
                report.LastExecutedPrice, report.LastExecutedQuantity, report.CumulativeFilledQuantity, report.RealizedPnl);

            // An exception thrown by an observer here is caught below and logged as a processing
            // error. The subject itself keeps working.
            subject.OnNext(report);
        }
        catch (Exception ex)
        {
            // A failed message is logged with a 300-character preview and dropped. The subject is
            // not put into an error state, so the stream keeps running.
            _logger.LogError(ex, "[Service] [BingX] [Swap] [UserData] Ошибка обработки order сообщения: {Preview}",
                json.Length > 300 ? json[..300] + "..." : json);
        }
    }

    private void OnAccountMessage(string json)
    {
        try
        {
            // Account events are not deduplicated. Every update the mapper returns is emitted.
            var wsEvent = JsonSerializer.Deserialize<Common.UserData.Dto.BingXAccountWsEvent>(json);

            var accountUpdate = Common.UserData.Mapping.BingXAccountWsMapper.Map(wsEvent);
            if (accountUpdate == null)
                return;

            System.Reactive.Subjects.Subject<IAccountPositionUpdate>? subject;
            lock (_sync)
                subject = _accountSubject;

            if (subject == null)
                return;

            _logger.LogInformation(
                "[Service] [BingX] [Swap] [UserData] Эмит AccountUpdate: Balances={BalanceCount}, Positions={PositionCount}, Reason={Reason}",
                accountUpdate.Balances.Count, accountUpdate.Positions.Count, accountUpdate.UpdateReason);

            subject.OnNext(accountUpdate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [Swap] [UserData] Ошибка обработки account сообщения: {Preview}",
                json.Length > 300 ? json[..300] + "..." : json);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        lock (_sync)
        {
            // Client subscriptions are released first so no new callbacks arrive. The subjects are
            // then completed, which sends OnCompleted to the observers, and set to null so any
            // late callbacks drop their messages.
            _wsOrderSubscription?.Dispose();
            _wsOrderSubscription = null;
            _wsAccountSubscription?.Dispose();
            _wsAccountSubscription = null;

            _orderSubject?.OnCompleted();
            _orderSubject?.Dispose();
            _orderSubject = null;

            _accountSubject?.OnCompleted();
            _accountSubject?.Dispose();
            _accountSubject = null;
        }

        _logger.LogInformation("[Service] [BingX] [Swap] [UserData] Disposed");
    }
}
