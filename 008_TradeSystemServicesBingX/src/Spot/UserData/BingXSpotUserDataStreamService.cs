/*
 * Turns the raw spot order and account frames from the shared BingX private websocket client into
 * core execution reports and account updates, exposed as two observables. Each stream has a lazily
 * created subject, a websocket subscription and a subscriber counter, all guarded by _sync. The
 * first observer creates the subject and registers a handler with the client, and the last one to
 * leave releases that registration but keeps the subject. Frames flow from the client into
 * OnOrderMessage or OnAccountMessage, are deserialized and mapped, and are pushed into the subject
 * outside the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common.UserData;
using TradeSystem.Services.BingX.Common.UserData.Mapping;
using TradeSystem.Services.BingX.Spot.UserData.Dto;
using TradeSystem.Services.BingX.Spot.UserData.Mapping;

namespace TradeSystem.Services.BingX.Spot.UserData
{
    /// <summary>
    /// Сервис UserDataStream для BingX Spot.
    /// Подписан на общий <see cref="BingXPrivateWebSocketClient"/>: сервис подписывается
    /// на свои типы (spot.executionReport, ACCOUNT_UPDATE) и мапит их в контракты ядра.
    /// </summary>
    public sealed class BingXSpotUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
    {
        /// <summary>
        /// Data type keys under which the two handlers are registered with the shared websocket
        /// client.
        /// </summary>
        private const string OrdersDataType = "spot.executionReport";
        private const string AccountDataType = "ACCOUNT_UPDATE";

        /// <summary>
        /// The client is shared: Dispose releases only this service's subscriptions on it, never
        /// the client itself.
        /// </summary>
        private readonly BingXPrivateWebSocketClient _wsClient;
        private readonly ILogger<BingXSpotUserDataStreamService> _logger;

        /// <summary>
        /// Created by the first order subscriber and kept after the last one leaves, so later
        /// subscribers and EmitSyntheticReport reuse it; only Dispose sets it back to null.
        /// </summary>
        private Subject<IExecutionReport>? _orderSubject;
        /// <summary>
        /// Non-null while the order handler is registered with the client; the counter below
        /// decides when it is released.
        /// </summary>
        private IDisposable? _wsOrderSubscription;
        private int _orderSubscriberCount;

        /// <summary>
        /// Account counterparts of the three order fields above, with the same lifetime rules.
        /// </summary>
        private Subject<IAccountPositionUpdate>? _accountSubject;
        private IDisposable? _wsAccountSubscription;
        private int _accountSubscriberCount;

        private bool _disposed;
        /// <summary>
        /// Guards the subjects, websocket subscriptions and counters; handlers take it only to read
        /// the subject reference.
        /// </summary>
        private readonly object _sync = new();

        public string ExchangeId => "BingX";

        public BingXSpotUserDataStreamService(BingXPrivateWebSocketClient wsClient, ILogger<BingXSpotUserDataStreamService> logger)
        {
            _wsClient = wsClient;
            _logger   = logger;
            _logger.LogInformation("[Service] [BingX] [Spot] [UserData] UserDataStreamService инициализирован");
        }

        public IObservable<IExecutionReport> SubscribeExecutionReports()
        {
            _logger.LogInformation("[Service] [BingX] [Spot] [UserData] SubscribeExecutionReports запрошен");

            // Deferred: nothing is registered until the returned observable is subscribed to, and
            // this body runs once per subscription.
            return Observable.Create<IExecutionReport>(observer =>
            {
                Subject<IExecutionReport> subject;
                lock (_sync)
                {
                    _orderSubject ??= new Subject<IExecutionReport>();
                    subject = _orderSubject;
                    _orderSubscriberCount++;

                    // ??= registers with the client only when no registration exists, so three
                    // observers share one websocket subscription while the counter reads 3.
                    _wsOrderSubscription ??= _wsClient.Subscribe(OrdersDataType, OnOrderMessage);
                }

                var subscription = subject.Subscribe(observer);

                return () =>
                {
                    // The observer is detached before the counter drops; at zero the websocket
                    // registration is released but the subject stays, so the next subscriber
                    // registers with the client again.
                    subscription.Dispose();

                    lock (_sync)
                    {
                        _orderSubscriberCount--;

                        // The <= 0 test and the reset keep the counter from going negative if the
                        // disposer runs more often than subscriptions were made.
                        if (_orderSubscriberCount <= 0)
                        {
                            _orderSubscriberCount = 0;
                            _wsOrderSubscription?.Dispose();
                            _wsOrderSubscription = null;

                            _logger.LogInformation("[Service] [BingX] [Spot] [UserData] OrderUpdate подписка отменена");
                        }
                    }
                };
            });
        }

        public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
        {
            _logger.LogInformation("[Service] [BingX] [Spot] [UserData] SubscribeAccountPositions запрошен");

            return Observable.Create<IAccountPositionUpdate>(observer =>
            {
                Subject<IAccountPositionUpdate> subject;
                lock (_sync)
                {
                    _accountSubject ??= new Subject<IAccountPositionUpdate>();
                    subject = _accountSubject;
                    _accountSubscriberCount++;

                    // Same reference-counting scheme as the order stream, using the account
                    // counter and subscription.
                    _wsAccountSubscription ??= _wsClient.Subscribe(AccountDataType, OnAccountMessage);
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

                            _logger.LogInformation("[Service] [BingX] [Spot] [UserData] Account подписка отменена");
                        }
                    }
                };
            });
        }

        /// <summary>
        /// Observable.Empty completes immediately on subscribe; this service emits no separate
        /// balance or list status events.
        /// </summary>
        public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() => Observable.Empty<IBalanceUpdate>();
        public IObservable<IListStatusUpdate> SubscribeListStatus() => Observable.Empty<IListStatusUpdate>();

        /// <summary>
        /// Принудительное переподключение приватного канала.
        /// </summary>
        public Task ReconnectAsync()
        {
            // Reconnection is left to the client; the returned task is already complete and does
            // not wait for the new connection.
            _wsClient.ForceReconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Синтетический эмит ExecutionReport текущим подписчикам.
        /// </summary>
        public void EmitSyntheticReport(IExecutionReport report)
        {
            Subject<IExecutionReport>? subject;
            lock (_sync)
            {
                // Only the reference is read under the lock; OnNext runs outside it.
                subject = _orderSubject;
            }
            // If no order observer has ever subscribed there is no subject and the report is
            // dropped without a log entry.
            if (subject == null)
            {
                return;
            }
            _logger.LogInformation(
                "[Service] [BingX] [Spot] [UserData] Синтетический ExecutionReport: OrderId={OrderId}, Symbol={Symbol}, Status={Status}",
                report.OrderId, report.Symbol, report.OrderStatus);
            subject.OnNext(report);
        }

        private void OnOrderMessage(string json)
        {
            try
            {
                var wsMessage = JsonSerializer.Deserialize<BingXSpotOrderWsMessage>(json);
                // Malformed JSON throws and is logged by the catch below; a frame without data is
                // ignored silently.
                if (wsMessage?.Data == null)
                {
                    return;
                }

                Subject<IExecutionReport>? subject;
                lock (_sync)
                {
                    subject = _orderSubject;
                }

                if (subject == null)
                {
                    return;
                }

                // The mapper returns null for a missing symbol or an order id of 0 or below; such
                // frames are dropped without logging.
                var report = BingXSpotOrderWsMapper.Map(wsMessage.Data);
                if (report == null)
                {
                    return;
                }

                _logger.LogInformation(
                    "[Service] [BingX] [Spot] [UserData] Эмит ExecutionReport: " +
                    "OrderId={OrderId}, Symbol={Symbol}, Status={Status}, ExecType={ExecType}, " +
                    "FillPx={FillPx}, FillQty={FillQty}, CumQty={CumQty}",
                    report.OrderId, report.Symbol, report.OrderStatus, report.ExecutionType,
                    report.LastExecutedPrice, report.LastExecutedQuantity, report.CumulativeFilledQuantity);

                // OnNext sits inside the try, so an exception thrown by an observer is caught and
                // logged as an order processing error.
                subject.OnNext(report);
            }
            catch (Exception ex)
            {
                // The preview keeps at most 300 characters of the frame plus an ellipsis; a
                // 1000-character frame logs its first 300.
                _logger.LogError(ex,
                    "[Service] [BingX] [Spot] [UserData] Ошибка обработки order сообщения: {Preview}",
                    json.Length > 300 ? json[..300] + "..." : json);
            }
        }

        private void OnAccountMessage(string json)
        {
            try
            {
                var wsMessage = JsonSerializer.Deserialize<BingXSpotAccountWsMessage>(json);
                if (wsMessage == null)
                {
                    return;
                }

                // Событие может прийти как внутри data, так и на верхнем уровне кадра (e/E/a) —
                // поддерживаем оба варианта.
                var account = wsMessage.Data;
                // When data has no account block but the top-level a field is present, an
                // equivalent event is built from e, E and a; if both are missing, account is
                // passed to the mapper as it is.
                if (account?.Account == null && wsMessage.Account != null)
                {
                    account = new Common.UserData.Dto.BingXAccountWsEvent
                    {
                        EventType = wsMessage.EventType,
                        EventTime = wsMessage.EventTime,
                        Account = wsMessage.Account
                    };
                }

                // A null result from the mapper drops the frame.
                var update = BingXAccountWsMapper.Map(account);
                if (update == null)
                {
                    return;
                }

                // An update with no balances is still emitted afterwards; only this extra log with
                // a 600-character preview differs.
                if (update.Balances.Count == 0)
                {
                    // Пустой список балансов — логируем сырой кадр для диагностики формата.
                    _logger.LogInformation(
                        "[BXP] [BingX] [Spot] [UserData] ACCOUNT_UPDATE без балансов, raw: {Preview}",
                        json.Length > 600 ? json[..600] + "..." : json);
                }

                Subject<IAccountPositionUpdate>? subject;
                lock (_sync)
                {
                    subject = _accountSubject;
                }

                if (subject == null)
                {
                    return;
                }

                _logger.LogInformation(
                    "[Service] [BingX] [Spot] [UserData] Эмит AccountUpdate: Balances={Count}, Reason={Reason}, EventTime={EventTime}",
                    update.Balances.Count, update.UpdateReason, update.EventTime);

                subject.OnNext(update);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[Service] [BingX] [Spot] [UserData] Ошибка обработки account сообщения: {Preview}",
                    json.Length > 300 ? json[..300] + "..." : json);
            }
        }

        public void Dispose()
        {
            // The flag is checked and set before the lock is taken; a repeated call returns at
            // once.
            if (_disposed) return;
            _disposed = true;

            lock (_sync)
            {
                // Websocket registrations are released before the subjects are completed;
                // observers then receive OnCompleted, and each subject is disposed and set to
                // null.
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

            _logger.LogInformation("[Service] [BingX] [Spot] [UserData] Disposed");
        }
    }
}
