/*
 * Turns GateIo private WebSocket frames into two reactive streams. Execution reports come from the
 * orders, user-trades and optional conditional-orders channels, and account updates come from the
 * balances channel. Each stream has one lazily created Subject shared by all observers, and a
 * subscriber count kept under _sync decides when channels open and close: the first observer opens
 * them and the last one to leave releases them. Frames are parsed here, each result item goes to a
 * mapper supplied by the derived class, and non-null results are pushed to the subject. Dispose
 * releases every channel and completes both subjects.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.Common.UserData
{
    /// <summary>
    /// Базовый сервис приватных событий GateIo (спот и фьючерсы). Реализует
    /// <see cref="IUserDataStreamService"/>: отчёты исполнения из каналов ордеров, исполнений и
    /// (если есть) условных ордеров, обновления балансов/позиций из канала балансов.
    /// Разбор элементов кадров выполняют наследники.
    /// </summary>
    public abstract class GateIoUserDataStreamServiceBase : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
    {
        /// <summary>
        /// Single client behind every channel subscription and behind ReconnectAsync.
        /// </summary>
        private readonly GateIoPrivateWebSocketClient _wsClient;
        /// <summary>
        /// Guards the subjects, both counters and all channel handles, which are touched by
        /// subscribe and unsubscribe callbacks, the background setup task and the frame handlers.
        /// </summary>
        private readonly object _sync = new();

        /// <summary>
        /// Created by the first execution-report observer and nulled only in Dispose, so it
        /// outlives a drop to zero observers and is reused by the next one.
        /// </summary>
        private Subject<IExecutionReport>? _orderSubject;
        private IDisposable? _wsOrdersSubscription;
        private IDisposable? _wsTradesSubscription;
        private IDisposable? _wsConditionalSubscription;
        /// <summary>
        /// Live execution-report observers. When this falls to zero, the orders, trades and
        /// conditional channels are all released.
        /// </summary>
        private int _orderSubscriberCount;

        /// <summary>
        /// Same lifetime rule as _orderSubject: created on first use and cleared only by Dispose.
        /// </summary>
        private Subject<IAccountPositionUpdate>? _accountSubject;
        private IDisposable? _wsBalancesSubscription;
        /// <summary>
        /// Live account-update observers. When this falls to zero, the balances channel is
        /// released.
        /// </summary>
        private int _accountSubscriberCount;

        /// <summary>
        /// Checked by the background setup under the lock so that no channel is opened after
        /// Dispose.
        /// </summary>
        private bool _disposed;

        /// <summary>Метка рынка в логах: "Spot" / "Futures".</summary>
        protected abstract string MarketLabel { get; }
        /// <summary>Приватный канал ордеров.</summary>
        protected abstract GateIoPrivateChannel OrdersChannel { get; }
        /// <summary>Приватный канал исполнений.</summary>
        protected abstract GateIoPrivateChannel UserTradesChannel { get; }
        /// <summary>Приватный канал балансов.</summary>
        protected abstract GateIoPrivateChannel BalancesChannel { get; }

        /// <summary>Отображение одного элемента <c>result</c> канала ордеров
        /// в <see cref="IExecutionReport"/> или <c>null</c>, если элемент не отображается.</summary>
        protected abstract IExecutionReport? MapOrderItem(JsonElement item, long frameTimeMs);
        /// <summary>Отображение одного элемента канала исполнений в <see cref="IExecutionReport"/>
        /// или <c>null</c>, если элемент не отображается.</summary>
        protected abstract IExecutionReport? MapUserTradeItem(JsonElement item, long frameTimeMs);
        /// <summary>Отображение кадра приватного канала балансов в
        /// <see cref="IAccountPositionUpdate"/> или <c>null</c>, если кадр не отображается.</summary>
        protected abstract IAccountPositionUpdate? MapBalancesFrame(JsonElement root);

        /// <summary>Приватный канал условных ордеров. null — рынок без отдельного канала
        /// условных ордеров.</summary>
        protected virtual GateIoPrivateChannel? ConditionalOrdersChannel => null;

        /// <summary>Хук перед подпиской на приватные каналы ордеров. Выполняется в фоне при
        /// первом подписчике <see cref="SubscribeExecutionReports"/>; исключения перехватываются
        /// с логом.</summary>
        protected virtual Task OnBeforeOrdersSubscribeAsync() => Task.CompletedTask;

        /// <summary>Отображение одного элемента канала условных ордеров в
        /// <see cref="IExecutionReport"/>; по умолчанию элементы не отображаются.</summary>
        protected virtual IExecutionReport? MapConditionalItem(JsonElement item, long frameTimeMs) => null;

        /// <summary>
        /// Opens nothing. Channels are subscribed only when observers arrive.
        /// </summary>
        protected GateIoUserDataStreamServiceBase(GateIoPrivateWebSocketClient wsClient, ILogger logger)
        {
            _wsClient = wsClient;
            Logger = logger;
        }

        /// <summary>Логгер сервиса.</summary>
        protected ILogger Logger { get; }

        public string ExchangeId => "GateIo";

        /// <summary>
        /// Подписка на отчёты исполнения. При первом подписчике в фоне выполняется
        /// <see cref="OnBeforeOrdersSubscribeAsync"/>, затем подписка на каналы ордеров,
        /// исполнений и (если есть) условных ордеров. Отписка последнего подписчика снимает
        /// подписки на каналы.
        /// </summary>
        public IObservable<IExecutionReport> SubscribeExecutionReports()
        {
            // Logged on every call, even if the returned observable is never subscribed. Nothing
            // is opened until it is.
            Logger.LogInformation("[Service] [GateIo] [{Market}] [UserData] SubscribeExecutionReports запрошен", MarketLabel);
            // The body runs once per subscription, so each observer adds one to the count and gets
            // its own disposer.
            return Observable.Create<IExecutionReport>(observer =>
            {
                Subject<IExecutionReport> subject;
                bool isFirst;
                lock (_sync)
                {
                    _orderSubject ??= new Subject<IExecutionReport>();
                    subject = _orderSubject;
                    _orderSubscriberCount++;
                    // "First" means no orders channel is open yet, not that the count is 1. A
                    // second observer that arrives before the background setup finishes also
                    // starts a task, and the re-check inside that task lets only one of them open
                    // channels.
                    isFirst = _wsOrdersSubscription == null;
                }
                // The observer is attached before channels open, so it sees the first frame they
                // deliver.
                var subscription = subject.Subscribe(observer);

                // Runs in the background, so this subscribe returns at once. Frames sent before
                // the channels are opened are never received.
                if (isFirst)
                    _ = Task.Run(async () =>
                    {
                        // Фоновая подготовка: не блокирует SubscribeExecutionReports.
                        try
                        {
                            // If the derived-class hook fails, the failure is only logged and the
                            // channels are still opened afterwards.
                            await OnBeforeOrdersSubscribeAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning(ex, "[Service] [GateIo] [{Market}] [UserData] Подготовка к подписке не удалась", MarketLabel);
                        }

                        lock (_sync)
                        {
                            // Re-checked because state may have changed while the hook awaited:
                            // the service was disposed, every observer already left, or another
                            // setup task opened the channels.
                            if (!_disposed && _orderSubscriberCount > 0 && _wsOrdersSubscription == null)
                            {
                                _wsOrdersSubscription = _wsClient.Subscribe(OrdersChannel, OnOrdersMessage);
                                _wsTradesSubscription = _wsClient.Subscribe(UserTradesChannel, OnUserTradesMessage);
                                // Only markets that override ConditionalOrdersChannel get the
                                // third subscription.
                                if (ConditionalOrdersChannel != null)
                                    _wsConditionalSubscription = _wsClient.Subscribe(ConditionalOrdersChannel, OnConditionalMessage);
                            }
                        }
                    });

                return () =>
                {
                    // Detach first, so this observer gets no more reports even while the channels
                    // stay open for others.
                    subscription.Dispose();
                    lock (_sync)
                    {
                        _orderSubscriberCount--;
                        // The count is clamped at zero. The subject is kept, so a later observer
                        // reuses it and reopens the channels.
                        if (_orderSubscriberCount <= 0)
                        {
                            _orderSubscriberCount = 0;
                            _wsOrdersSubscription?.Dispose(); _wsOrdersSubscription = null;
                            _wsTradesSubscription?.Dispose(); _wsTradesSubscription = null;
                            _wsConditionalSubscription?.Dispose(); _wsConditionalSubscription = null;
                            Logger.LogInformation("[Service] [GateIo] [{Market}] [UserData] Подписка на ордера/филлы отменена", MarketLabel);
                        }
                    }
                };
            });
        }

        /// <summary>
        /// Подписка на приватный канал балансов. Подписка на канал создаётся при первом
        /// подписчике и снимается после отписки последнего.
        /// </summary>
        public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
        {
            Logger.LogInformation("[Service] [GateIo] [{Market}] [UserData] SubscribeAccountPositions запрошен", MarketLabel);
            return Observable.Create<IAccountPositionUpdate>(observer =>
            {
                Subject<IAccountPositionUpdate> subject;
                lock (_sync)
                {
                    _accountSubject ??= new Subject<IAccountPositionUpdate>();
                    subject = _accountSubject;
                    _accountSubscriberCount++;
                    // Unlike the order channels, the balances channel opens synchronously inside
                    // the lock, and ??= keeps one channel for all observers.
                    _wsBalancesSubscription ??= _wsClient.Subscribe(BalancesChannel, OnBalancesMessage);
                }
                var subscription = subject.Subscribe(observer);
                return () =>
                {
                    // Mirrors the execution-report disposer: detach, then release the channel when
                    // the last observer leaves.
                    subscription.Dispose();
                    lock (_sync)
                    {
                        _accountSubscriberCount--;
                        if (_accountSubscriberCount <= 0)
                        {
                            _accountSubscriberCount = 0;
                            _wsBalancesSubscription?.Dispose(); _wsBalancesSubscription = null;
                            Logger.LogInformation("[Service] [GateIo] [{Market}] [UserData] Подписка на балансы отменена", MarketLabel);
                        }
                    }
                };
            });
        }

        /// <summary>Отдельных событий изменения баланса сервис не публикует.</summary>
        public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() => Observable.Empty<IBalanceUpdate>();

        /// <summary>Статусов списков ордеров у GateIo нет.</summary>
        public IObservable<IListStatusUpdate> SubscribeListStatus() => Observable.Empty<IListStatusUpdate>();

        /// <summary>
        /// Переподключение: принудительный реконнект приватного WS-клиента.
        /// </summary>
        public Task ReconnectAsync()
        {
            // Returns a completed task immediately, without waiting for the reconnect to finish.
            // The channel handles held here are left as they are.
            _wsClient.ForceReconnect();
            return Task.CompletedTask;
        }

        /// <summary>Публикует синтетический отчёт исполнения подписчикам
        /// <see cref="SubscribeExecutionReports"/>.</summary>
        public void EmitSyntheticReport(IExecutionReport report)
        {
            Subject<IExecutionReport>? subject;
            // Read under the lock but published outside it. With no subject, before any observer
            // or after Dispose, the report is dropped.
            lock (_sync) subject = _orderSubject;
            if (subject == null) return;
            Logger.LogInformation(
                "[Service] [GateIo] [{Market}] [UserData] Синтетический ExecutionReport: OrderId={OrderId}, Symbol={Symbol}, Status={Status}",
                MarketLabel, report.OrderId, report.Symbol, report.OrderStatus);
            subject.OnNext(report);
        }

        /// <summary>
        /// The three channel handlers differ only in their mapper and their log label.
        /// </summary>
        private void OnOrdersMessage(string json) => HandleReportFrame(json, MapOrderItem, "orders");

        private void OnUserTradesMessage(string json) => HandleReportFrame(json, MapUserTradeItem, "usertrades");

        private void OnConditionalMessage(string json) => HandleReportFrame(json, MapConditionalItem, "conditional");

        /// <summary>
        /// Общая обработка кадра приватного канала: разбор <c>result</c>, отображение через
        /// <paramref name="map"/> и доставка подписчикам отчётов исполнения.
        /// </summary>
        private void HandleReportFrame(string json, Func<JsonElement, long, IExecutionReport?> map, string kind)
        {
            try
            {
                Subject<IExecutionReport>? subject;
                // Frames that arrive with no subject are dropped before they are parsed.
                lock (_sync) subject = _orderSubject;
                if (subject == null) return;

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Every mapper gets this frame time. It is 0 when the frame has neither time_ms
                // nor time.
                long frameTimeMs = GateIoUserDataMapping.ReadFrameTimeMs(root);

                // An array result yields each element, an object result yields itself, and a
                // missing result yields nothing.
                foreach (var item in GateIoUserDataMapping.ResultItems(root))
                {
                    var report = map(item, frameTimeMs);
                    // Items the derived mapper declines are skipped, and the rest of the frame is
                    // still processed.
                    if (report == null) continue;

                    Logger.LogInformation(
                        "[Service] [GateIo] [{Market}] [UserData] Эмит {Kind}: OrderId={OrderId}, Symbol={Symbol}, Status={Status}, ExecType={ExecType}, Side={Side}, Qty={Qty}, Cum={Cum}, Px={Px}, TradeId={TradeId}, Client={Client}",
                        MarketLabel, kind, report.OrderId, report.Symbol, report.OrderStatus, report.ExecutionType, report.Side,
                        report.LastExecutedQuantity, report.CumulativeFilledQuantity, report.LastExecutedPrice, report.TradeId, report.ClientOrderId);
                    // Observers run inside this call, so an exception from one of them ends the
                    // loop and the remaining items of the frame are not delivered.
                    subject.OnNext(report);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed so one bad frame does not break the stream.
                // Only a preview is logged: a 1,000-char frame shows its first 300 chars plus
                // "...".
                Logger.LogError(ex, "[Service] [GateIo] [{Market}] [UserData] Ошибка обработки {Kind}: {Preview}", MarketLabel, kind,
                    json.Length > 300 ? json[..300] + "..." : json);
            }
        }

        /// <summary>
        /// The whole frame goes to one mapper, which yields at most one update.
        /// </summary>
        private void OnBalancesMessage(string json)
        {
            try
            {
                Subject<IAccountPositionUpdate>? subject;
                lock (_sync) subject = _accountSubject;
                if (subject == null) return;

                using var doc = JsonDocument.Parse(json);
                // A null from the mapper means the frame carries nothing to publish.
                var update = MapBalancesFrame(doc.RootElement);
                if (update == null) return;

                Logger.LogInformation("[Service] [GateIo] [{Market}] [UserData] Эмит AccountUpdate: Balances={Count}, Reason={Reason}",
                    MarketLabel, update.Balances.Count, update.UpdateReason);
                subject.OnNext(update);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[Service] [GateIo] [{Market}] [UserData] Ошибка обработки balances: {Preview}", MarketLabel,
                    json.Length > 300 ? json[..300] + "..." : json);
            }
        }

        public void Dispose()
        {
            // A repeated call returns here without logging again.
            if (_disposed) return;
            _disposed = true;
            lock (_sync)
            {
                // Every channel is released whatever the counters say, so later observer disposers
                // only find null handles.
                _wsOrdersSubscription?.Dispose(); _wsOrdersSubscription = null;
                _wsTradesSubscription?.Dispose(); _wsTradesSubscription = null;
                _wsConditionalSubscription?.Dispose(); _wsConditionalSubscription = null;
                _wsBalancesSubscription?.Dispose(); _wsBalancesSubscription = null;
                // OnCompleted comes before disposal, so current observers receive completion.
                // Nulling the subjects makes later frames and synthetic reports be dropped.
                _orderSubject?.OnCompleted(); _orderSubject?.Dispose(); _orderSubject = null;
                _accountSubject?.OnCompleted(); _accountSubject?.Dispose(); _accountSubject = null;
            }
            Logger.LogInformation("[Service] [GateIo] [{Market}] [UserData] Disposed", MarketLabel);
        }
    }
}
