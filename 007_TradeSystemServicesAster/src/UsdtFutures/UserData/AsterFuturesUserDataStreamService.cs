/*
 * Exposes the futures private WebSocket stream as two shared Rx streams: order updates as
 * execution reports, and account updates as combined balance and position updates. Each Subscribe
 * method lazily creates a Subject and, for the first subscriber, registers a handler for its event
 * name on the WebSocket client. That handler deserializes the message, maps it through
 * AsterFuturesUserDataMapper, logs it and pushes it into the Subject. Subscriber counters kept
 * under one lock decide when the WebSocket registrations are released, while the Subjects live
 * until Dispose completes them.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common.UserData;

namespace TradeSystem.Services.Aster.UsdtFutures.UserData
{
    /// <summary>
    /// Поток приватных событий USDT-M Futures (один stream):
    ///  - ORDER_TRADE_UPDATE → ExecutionReport
    ///  - ACCOUNT_UPDATE     → AccountPositionUpdate (балансы + позиции)
    /// К холодным подпискам используется ленивый общий WS + реконнект.
    /// </summary>
    public sealed class AsterFuturesUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
    {
        /// <summary>
        /// Disposing the IDisposable returned by its Subscribe removes that event handler.
        /// </summary>
        private readonly AsterPrivateWebSocketClient _wsClient;
        private readonly ILogger<AsterFuturesUserDataStreamService> _logger;

        /// <summary>
        /// The order Subject, registration handle and subscriber count form one unit guarded by
        /// _sync. The Subject is created once and reused even after the count drops to zero.
        /// </summary>
        private Subject<IExecutionReport>? _orderSubject;
        private IDisposable? _wsOrderSubscription;
        private int _orderSubscriberCount;

        /// <summary>
        /// Account counterpart of the order unit; its single counter controls both the
        /// ACCOUNT_UPDATE and the MARGIN_CALL registrations.
        /// </summary>
        private Subject<IAccountPositionUpdate>? _accountSubject;
        private IDisposable? _wsAccountSubscription;
        private IDisposable? _wsMarginCallSubscription;
        private int _accountSubscriberCount;

        private bool _disposed;
        private readonly object _sync = new();

        public string ExchangeId => "Aster";

        private const string OrdersEvent  = "ORDER_TRADE_UPDATE";
        private const string AccountEvent = "ACCOUNT_UPDATE";
        private const string MarginCallEvent = "MARGIN_CALL";

        public AsterFuturesUserDataStreamService(AsterPrivateWebSocketClient wsClient, ILogger<AsterFuturesUserDataStreamService> logger)
        {
            _wsClient = wsClient;
            _logger = logger;
            _logger.LogInformation("[Service] [Aster] [Futures] [UserData] UserDataStreamService инициализирован");
        }

        /// <summary>
        /// Nothing is registered until someone subscribes. Example: two subscribers raise the count
        /// to 2 and register the handler once. Disposing one leaves 1 and keeps the handler;
        /// disposing the second reaches 0 and drops it. A later subscriber registers again and
        /// reuses the same Subject.
        /// </summary>
        public IObservable<IExecutionReport> SubscribeExecutionReports() =>
            Observable.Create<IExecutionReport>(observer =>
            {
                Subject<IExecutionReport> subject;
                lock (_sync)
                {
                    _orderSubject ??= new Subject<IExecutionReport>();
                    subject = _orderSubject;
                    _orderSubscriberCount++;
                    _wsOrderSubscription ??= _wsClient.Subscribe(OrdersEvent, OnOrderMessage);
                }
                // Attached outside the lock; a message pushed before this line is not seen by this
                // observer.
                var subscription = subject.Subscribe(observer);
                return () =>
                {
                    subscription.Dispose();
                    lock (_sync)
                    {
                        // Resets to zero so an extra dispose cannot leave the count negative.
                        if (--_orderSubscriberCount <= 0)
                        {
                            _orderSubscriberCount = 0;
                            _wsOrderSubscription?.Dispose();
                            _wsOrderSubscription = null;
                        }
                    }
                };
            });

        /// <summary>
        /// Uses the same reference counting as execution reports, but one count covers two
        /// WebSocket registrations.
        /// </summary>
        public IObservable<IAccountPositionUpdate> SubscribeAccountPositions() =>
            Observable.Create<IAccountPositionUpdate>(observer =>
            {
                Subject<IAccountPositionUpdate> subject;
                lock (_sync)
                {
                    _accountSubject ??= new Subject<IAccountPositionUpdate>();
                    subject = _accountSubject;
                    _accountSubscriberCount++;
                    _wsAccountSubscription ??= _wsClient.Subscribe(AccountEvent, OnAccountMessage);
                    // MARGIN_CALL приходит в том же listenKey-потоке
                    _wsMarginCallSubscription ??= _wsClient.Subscribe(MarginCallEvent, OnMarginCall);
                }
                var subscription = subject.Subscribe(observer);
                return () =>
                {
                    subscription.Dispose();
                    lock (_sync)
                    {
                        if (--_accountSubscriberCount <= 0)
                        {
                            _accountSubscriberCount = 0;
                            _wsAccountSubscription?.Dispose();
                            _wsAccountSubscription = null;
                            _wsMarginCallSubscription?.Dispose();
                            _wsMarginCallSubscription = null;
                        }
                    }
                };
            });

        // У фьючерсов баланс отдаётся внутри IAccountPositionUpdate — отдельный поток балансов не нужен.
        public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() => Observable.Empty<IBalanceUpdate>();
        /// <summary>
        /// Completes immediately on subscribe and never emits.
        /// </summary>
        public IObservable<IListStatusUpdate> SubscribeListStatus() => Observable.Empty<IListStatusUpdate>();

        /// <summary>
        /// Only asks the client to reconnect and returns at once, so the task does not wait for the
        /// new connection. Registrations and Subjects are left untouched.
        /// </summary>
        public Task ReconnectAsync()
        {
            _logger.LogInformation("[Service] [Aster] [Futures] [UserData] Принудительное переподключение");
            _wsClient.ForceReconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any deserialization or mapping exception is caught and logged, so it does not escape
        /// into the client callback. The Subject is read under the lock but OnNext runs outside it,
        /// so observers never run while _sync is held.
        /// </summary>
        private void OnOrderMessage(string json)
        {
            try
            {
                var dto = System.Text.Json.JsonSerializer.Deserialize<AsterFuturesOrderUpdateDto>(json);
                var update = dto != null ? AsterFuturesUserDataMapper.Map(dto) : null;
                if (update == null) return;

                Subject<IExecutionReport>? subject;
                lock (_sync) { subject = _orderSubject; }
                // The Subject is null before the first subscription and after Dispose, so such
                // messages are ignored.
                if (subject == null) return;

                _logger.LogInformation(
                    "[Service] [Aster] [Futures] [UserData] ORDER_TRADE_UPDATE: OrderId={OrderId}, Symbol={Symbol}, Side={Side}, Status={Status}, Exec={Exec}, Type={Type}/{OrigType}, FillQty={FillQty}@{FillPx}, Rp={Rp}",
                    update.OrderId, update.Symbol, update.Side, update.OrderStatus, update.ExecutionType,
                    update.OrderType, update.OriginalOrderType, update.LastExecutedQuantity, update.LastExecutedPrice, update.RealizedProfit);
                subject.OnNext(update);
            }
            catch (Exception ex)
            {
                // Logs at most 300 characters: a 450-character message is logged as its first 300
                // characters plus "...".
                _logger.LogError(ex, "[Service] [Aster] [Futures] [UserData] Ошибка обработки ORDER_TRADE_UPDATE: {Preview}",
                    json.Length > 300 ? json.Substring(0, 300) + "..." : json);
            }
        }

        private void OnAccountMessage(string json)
        {
            try
            {
                var dto = System.Text.Json.JsonSerializer.Deserialize<AsterFuturesAccountUpdateDto>(json);
                var update = dto != null ? AsterFuturesUserDataMapper.Map(dto) : null;
                if (update == null) return;

                Subject<IAccountPositionUpdate>? subject;
                lock (_sync) { subject = _accountSubject; }
                if (subject == null) return;

                _logger.LogInformation(
                    "[Service] [Aster] [Futures] [UserData] ACCOUNT_UPDATE: Reason={Reason}, Balances={Balances}, Positions={Positions}",
                    update.Reason, update.Balances.Count, update.Positions.Count);
                subject.OnNext(update);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [Aster] [Futures] [UserData] Ошибка обработки ACCOUNT_UPDATE: {Preview}",
                    json.Length > 300 ? json.Substring(0, 300) + "..." : json);
            }
        }

        /// <summary>
        /// Only logs the raw payload, truncated to 500 characters; margin calls are not forwarded
        /// to any observable.
        /// </summary>
        private void OnMarginCall(string json)
        {
            _logger.LogWarning("[Service] [Aster] [Futures] [UserData] MARGIN_CALL: {Preview}",
                json.Length > 500 ? json.Substring(0, 500) + "..." : json);
        }

        /// <summary>
        /// Drops all WebSocket registrations first, then completes and disposes both Subjects, so
        /// current observers receive OnCompleted.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            lock (_sync)
            {
                _wsOrderSubscription?.Dispose();   _wsOrderSubscription = null;
                _wsAccountSubscription?.Dispose(); _wsAccountSubscription = null;
                _wsMarginCallSubscription?.Dispose(); _wsMarginCallSubscription = null;
                _orderSubject?.OnCompleted();   _orderSubject?.Dispose();   _orderSubject = null;
                _accountSubject?.OnCompleted(); _accountSubject?.Dispose(); _accountSubject = null;
            }
            _logger.LogInformation("[Service] [Aster] [Futures] [UserData] Disposed");
        }
    }
}
