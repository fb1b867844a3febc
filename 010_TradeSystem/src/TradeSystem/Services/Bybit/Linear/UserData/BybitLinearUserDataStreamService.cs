/*
 * Exposes Bybit linear private WebSocket topics as Rx streams backed by reference-counted upstream
 * subscriptions. The first execution-stream subscriber creates one shared Subject and subscribes
 * the order.linear and execution.linear topics, whose handlers map each message and push order
 * updates and fills into that same Subject. The account stream does the same with the wallet
 * topic. When a subscriber's handle is disposed the count drops, and at zero the topics are
 * unsubscribed and the Subject is completed and discarded, so the next subscriber starts fresh.
 * syncRoot guards all of this shared state, and Dispose tears everything down and makes further
 * acquisitions throw.
 */
namespace TradeSystem.Services.Bybit.Linear.UserData
{
    public sealed class BybitLinearUserDataStreamService : TradeSystem.Abstractions.UserData.IUserDataStreamService, TradeSystem.Abstractions.UserData.IReconnectableUserDataStream, global::System.IDisposable
    {
        private const string OrderTopic = "order.linear";

        private const string ExecutionTopic = "execution.linear";

        private const string WalletTopic = "wallet";

        /// <summary>
        /// Shared WebSocket client: this service only subscribes topics on it and asks it to
        /// reconnect.
        /// </summary>
        private readonly BybitPrivateWebSocketClient client;

        private readonly global::Microsoft.Extensions.Logging.ILogger<BybitLinearUserDataStreamService> log;

        /// <summary>
        /// Guards the subjects, topic subscriptions, reference counts and disposed flag. Message
        /// handlers hold it only long enough to read the current subject.
        /// </summary>
        private readonly object syncRoot;

        /// <summary>
        /// Created lazily by the first execution subscriber and set back to null on release. Both
        /// the order and the execution topic publish into it.
        /// </summary>
        private global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IExecutionReport> executionSubject;

        private global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IAccountPositionUpdate> accountSubject;

        private global::System.IDisposable orderSubscription;

        private global::System.IDisposable executionTopicSubscription;

        private global::System.IDisposable walletSubscription;

        /// <summary>
        /// Live subscriber counts for the two streams; when one reaches zero, that stream's topics
        /// and subject are released.
        /// </summary>
        private int executionRefCount;

        private int accountRefCount;

        /// <summary>
        /// Set by Dispose; afterwards both Acquire methods throw ObjectDisposedException.
        /// </summary>
        private bool disposed;

        public string ExchangeId
        {
            get
            {
                return "Bybit.Linear";
            }
        }

        public BybitLinearUserDataStreamService(BybitPrivateWebSocketClient wsClient, global::Microsoft.Extensions.Logging.ILogger<BybitLinearUserDataStreamService> logger)
        {
            client = wsClient;
            log = logger;
            syncRoot = new object();
            global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "BybitLinearUserDataStreamService 已建立");
        }

        public global::System.IObservable<TradeSystem.Core.UserData.IExecutionReport> SubscribeExecutionReports()
        {
            global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "開始訂閱 Bybit Linear 執行報告流");
            // Nothing is subscribed on Bybit until a caller subscribes. Each Subscribe call runs
            // SubscribeExecutionObserver, which adds one reference.
            return global::System.Reactive.Linq.Observable.Create(new global::System.Func<global::System.IObserver<TradeSystem.Core.UserData.IExecutionReport>, global::System.IDisposable>(this.SubscribeExecutionObserver));
        }

        public global::System.IObservable<TradeSystem.Core.UserData.IAccountPositionUpdate> SubscribeAccountPositions()
        {
            global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "開始訂閱 Bybit Linear 帳戶餘額流");
            return global::System.Reactive.Linq.Observable.Create(new global::System.Func<global::System.IObserver<TradeSystem.Core.UserData.IAccountPositionUpdate>, global::System.IDisposable>(this.SubscribeAccountObserver));
        }

        /// <summary>
        /// Both this and SubscribeListStatus return sequences that complete at once without items,
        /// so subscribers get no balance or list-status events from this service.
        /// </summary>
        public global::System.IObservable<TradeSystem.Core.UserData.IBalanceUpdate> SubscribeBalanceUpdates()
        {
            return global::System.Reactive.Linq.Observable.Empty<TradeSystem.Core.UserData.IBalanceUpdate>();
        }

        public global::System.IObservable<TradeSystem.Core.UserData.IListStatusUpdate> SubscribeListStatus()
        {
            return global::System.Reactive.Linq.Observable.Empty<TradeSystem.Core.UserData.IListStatusUpdate>();
        }

        /// <summary>
        /// Increments the count and creates the subject and each topic subscription only when it is
        /// currently null, so all subscribers share one upstream subscription per topic. Example:
        /// three subscribers give refCount 3 but only one order.linear and one execution.linear
        /// subscription.
        /// </summary>
        private global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IExecutionReport> AcquireExecutionSubject()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    throw new global::System.ObjectDisposedException("user data stream");
                }
                executionRefCount++;
                if (executionSubject == null)
                {
                    executionSubject = new global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IExecutionReport>();
                }
                if (orderSubscription == null)
                {
                    global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "訂閱 Bybit 私有頻道: {Topic}", "order.linear");
                    orderSubscription = client.Subscribe("order.linear", new global::System.Action<string>(this.OnOrderMessage));
                }
                if (executionTopicSubscription == null)
                {
                    global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "訂閱 Bybit 私有頻道: {Topic}", "execution.linear");
                    executionTopicSubscription = client.Subscribe("execution.linear", new global::System.Action<string>(OnExecutionMessage));
                }
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(log, "用戶數據流訂閱者增加: refCount={Count}", executionRefCount);
                return executionSubject;
            }
        }

        /// <summary>
        /// Releases upstream resources once the count is at or below zero. The release is
        /// null-safe, so running it after Dispose has already cleared the fields has no further
        /// effect.
        /// </summary>
        private void ReleaseExecutionSubject()
        {
            lock (syncRoot)
            {
                executionRefCount--;
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(log, "用戶數據流訂閱者減少: refCount={Count}", executionRefCount);
                if (executionRefCount <= 0)
                {
                    global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "用戶數據流引用計數歸零，釋放上游資源");
                    ReleaseExecutionResources();
                }
            }
        }

        /// <summary>
        /// Unsubscribes both topics, then sends OnCompleted to every remaining observer before
        /// disposing the subject. Each field is nulled so that a later Acquire rebuilds it. It is
        /// only called with syncRoot held.
        /// </summary>
        private void ReleaseExecutionResources()
        {
            orderSubscription?.Dispose();
            orderSubscription = null;
            executionTopicSubscription?.Dispose();
            executionTopicSubscription = null;
            executionSubject?.OnCompleted();
            executionSubject?.Dispose();
            executionSubject = null;
        }

        /// <summary>
        /// Deserializes an order.linear payload, maps each item with
        /// OrderUpdateMapper.ToOrderUpdate and publishes non-null results as execution reports. The
        /// subject is read under the lock, but OnNext runs outside it, so observer code never runs
        /// while syncRoot is held. Any exception, whether from parsing or from an observer, is
        /// logged, and the rest of that batch is skipped.
        /// </summary>
        private void OnOrderMessage(string json)
        {
            try
            {
                global::Bybit.Payloads.OrderMessage message = global::System.Text.Json.JsonSerializer.Deserialize<global::Bybit.Payloads.OrderMessage>(json);
                // A null payload, missing data or an empty array is ignored without logging.
                if (message?.Data == null || message.Data.Count == 0)
                {
                    return;
                }
                global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IExecutionReport> subject;
                lock (syncRoot)
                {
                    subject = executionSubject;
                }
                // No current subscriber means the message is dropped rather than buffered.
                if (subject == null)
                {
                    return;
                }
                foreach (global::Bybit.Payloads.OrderItem item in message.Data)
                {
                    TradeSystem.Services.Bybit.Common.UserData.BybitOrderUpdate update = global::Bybit.Payloads.OrderUpdateMapper.ToOrderUpdate(item);
                    if (update != null)
                    {
                        global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "Bybit 訂單更新: OrderId={OrderId}, Symbol={Symbol}, Side={Side}, Status={Status}, OrderType={OrderType}, StopOrderType={StopOrderType}", update.OrderId, update.Symbol, update.Side, update.OrderStatus, item.OrderType, item.StopOrderType);
                        subject.OnNext(update);
                    }
                }
            }
            catch (global::System.Exception ex)
            {
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogError(log, ex, "解析 Bybit 訂單更新失敗");
            }
        }

        /// <summary>
        /// Follows the same flow as OnOrderMessage for execution.linear. Each fill goes through
        /// MapExecution, records it rejects as null are skipped without logging, and accepted fills
        /// reach the same subject as order updates.
        /// </summary>
        private void OnExecutionMessage(string json)
        {
            try
            {
                global::Bybit.Payloads.BybitClosedPnlMessage message = global::System.Text.Json.JsonSerializer.Deserialize<global::Bybit.Payloads.BybitClosedPnlMessage>(json);
                if (message?.Data == null || message.Data.Count == 0)
                {
                    return;
                }
                global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IExecutionReport> subject;
                lock (syncRoot)
                {
                    subject = executionSubject;
                }
                if (subject == null)
                {
                    return;
                }
                foreach (global::Bybit.Payloads.BybitExecutionDto execution in message.Data)
                {
                    BybitLinearExecutionUpdate update = global::Bybit.Payloads.BybitExecutionMapper.MapExecution(execution);
                    if (update != null)
                    {
                        global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "Bybit 執行更新: {Symbol} {Side} Qty={LastQty} Price={LastPrice} ClosedSize={ClosedSize} PnL={Pnl} Fee={Fee}", update.Symbol, update.Side, update.LastExecutedQuantity, update.LastExecutedPrice, update.ClosedSize, update.RealizedPnl, update.CommissionAmount);
                        subject.OnNext(update);
                    }
                }
            }
            catch (global::System.Exception ex)
            {
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogError(log, ex, "解析 Bybit 執行更新失敗");
            }
        }

        /// <summary>
        /// Mirrors AcquireExecutionSubject for the account stream: one shared subject and one
        /// wallet topic subscription, however many subscribers there are.
        /// </summary>
        private global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IAccountPositionUpdate> AcquireAccountSubject()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    throw new global::System.ObjectDisposedException("user data stream");
                }
                accountRefCount++;
                if (accountSubject == null)
                {
                    accountSubject = new global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IAccountPositionUpdate>();
                }
                if (walletSubscription == null)
                {
                    global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "訂閱 Bybit 私有頻道: {Topic}", "wallet");
                    walletSubscription = client.Subscribe("wallet", new global::System.Action<string>(OnWalletMessage));
                }
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(log, "餘額流訂閱者增加: refCount={Count}", accountRefCount);
                return accountSubject;
            }
        }

        /// <summary>
        /// When the count reaches zero, unsubscribes the wallet topic and completes the account
        /// subject.
        /// </summary>
        private void ReleaseAccountSubject()
        {
            lock (syncRoot)
            {
                accountRefCount--;
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(log, "餘額流訂閱者減少: refCount={Count}", accountRefCount);
                if (accountRefCount <= 0)
                {
                    global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "餘額流引用計數歸零，釋放上游資源");
                    ReleaseAccountResources();
                }
            }
        }

        private void ReleaseAccountResources()
        {
            walletSubscription?.Dispose();
            walletSubscription = null;
            accountSubject?.OnCompleted();
            accountSubject?.Dispose();
            accountSubject = null;
        }

        /// <summary>
        /// Each wallet account in the message becomes one update stamped with the message's
        /// CreationTime. Accounts with no coins produce nothing.
        /// </summary>
        private void OnWalletMessage(string json)
        {
            try
            {
                global::Bybit.Payloads.WalletStreamMessage message = global::System.Text.Json.JsonSerializer.Deserialize<global::Bybit.Payloads.WalletStreamMessage>(json);
                if (message?.Data == null || message.Data.Count == 0)
                {
                    return;
                }
                global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IAccountPositionUpdate> subject;
                lock (syncRoot)
                {
                    subject = accountSubject;
                }
                if (subject == null)
                {
                    return;
                }
                foreach (global::Bybit.Payloads.WalletAccount account in message.Data)
                {
                    TradeSystem.Core.UserData.IAccountPositionUpdate update = CreateAccountUpdate(account, message.CreationTime);
                    if (update != null)
                    {
                        global::Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(log, "Bybit 餘額更新: {BalanceCount} 個資產", update.Balances.Count);
                        subject.OnNext(update);
                    }
                }
            }
            catch (global::System.Exception ex)
            {
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogError(log, ex, "解析 Bybit 餘額更新失敗");
            }
        }

        /// <summary>
        /// Builds one snapshot per named coin: Total is walletBalance, Free is availableToWithdraw,
        /// and Locked is their difference floored at zero. Example: 100 and 60 give Locked 40,
        /// while 100 and 120 give Locked 0 rather than -20. Unparseable values count as zero and
        /// coins with empty names are skipped, so an account whose coins are all unnamed still
        /// yields an update with no balances.
        /// </summary>
        private static TradeSystem.Core.UserData.IAccountPositionUpdate CreateAccountUpdate(global::Bybit.Payloads.WalletAccount account, long eventTime)
        {
            if (account.Coin == null || account.Coin.Count == 0)
            {
                return null;
            }
            global::System.Collections.Generic.List<TradeSystem.Core.Account.IBalance> balances = new global::System.Collections.Generic.List<TradeSystem.Core.Account.IBalance>(account.Coin.Count);
            foreach (global::Bybit.Payloads.WalletCoin coin in account.Coin)
            {
                if (!string.IsNullOrEmpty(coin.Coin))
                {
                    decimal total = ParseDecimal(coin.WalletBalance);
                    decimal free = ParseDecimal(coin.AvailableToWithdraw);
                    decimal locked = global::System.Math.Max(decimal.Zero, total - free);
                    balances.Add((TradeSystem.Core.Account.IBalance)new global::TradeSystem.Services.Bybit.Linear.UserData.BybitLinearUserDataStreamService.BalanceSnapshot(coin.Coin, free, locked, total));
                }
            }
            return new global::TradeSystem.Services.Bybit.Linear.UserData.BybitLinearUserDataStreamService.AccountPositionUpdate(balances, eventTime);
        }

        /// <summary>
        /// Returns zero for null, empty or unparseable text. Parsing uses the invariant culture
        /// with NumberStyles.Any, so signs, decimal points, exponents and thousands separators are
        /// accepted.
        /// </summary>
        private static decimal ParseDecimal(string text)
        {
            decimal value;
            if (!decimal.TryParse(text, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return decimal.Zero;
            }
            return value;
        }

        /// <summary>
        /// Checks disposed under the lock, then calls ForceReconnect outside it. The returned task
        /// is already complete once that call returns. Existing topic subscriptions and subjects
        /// are left in place.
        /// </summary>
        public global::System.Threading.Tasks.Task ReconnectAsync()
        {
            global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "開始重連 Bybit Linear 用戶數據流");
            lock (syncRoot)
            {
                if (disposed)
                {
                    return global::System.Threading.Tasks.Task.CompletedTask;
                }
            }
            client.ForceReconnect();
            return global::System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Sets disposed and releases both streams under the lock, which completes any live
        /// observers. Handles disposed afterwards only lower their counts and rerun the null-safe
        /// release.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            lock (syncRoot)
            {
                disposed = true;
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "Bybit Linear 用戶數據流已釋放");
                ReleaseExecutionResources();
                ReleaseAccountResources();
            }
        }

        /// <summary>
        /// Acquires the shared subject before subscribing the observer, so the upstream topics are
        /// live first. The returned disposable runs OnExecutionUnsubscribe at most once through
        /// Disposable.Create.
        /// </summary>
        private global::System.IDisposable SubscribeExecutionObserver(global::System.IObserver<TradeSystem.Core.UserData.IExecutionReport> observer)
        {
            global::TradeSystem.Services.Bybit.Linear.UserData.BybitLinearUserDataStreamService.ExecutionSubscriptionHandle handle = new global::TradeSystem.Services.Bybit.Linear.UserData.BybitLinearUserDataStreamService.ExecutionSubscriptionHandle();
            handle.owner = this;
            global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IExecutionReport> subject = this.AcquireExecutionSubject();
            handle.executionSubscription = subject.Subscribe(observer);
            return global::System.Reactive.Disposables.Disposable.Create(new global::System.Action(handle.OnExecutionUnsubscribe));
        }

        /// <summary>
        /// Same sequence for the account stream: acquire the subject, subscribe the observer, and
        /// return a disposable that runs OnPositionUnsubscribe.
        /// </summary>
        private global::System.IDisposable SubscribeAccountObserver(global::System.IObserver<TradeSystem.Core.UserData.IAccountPositionUpdate> observer)
        {
            global::TradeSystem.Services.Bybit.Linear.UserData.BybitLinearUserDataStreamService.PositionSubscriptionHandle handle = new global::TradeSystem.Services.Bybit.Linear.UserData.BybitLinearUserDataStreamService.PositionSubscriptionHandle();
            handle.owner = this;
            global::System.Reactive.Subjects.Subject<TradeSystem.Core.UserData.IAccountPositionUpdate> subject = this.AcquireAccountSubject();
            handle.positionSubscription = subject.Subscribe(observer);
            return global::System.Reactive.Disposables.Disposable.Create(new global::System.Action(handle.OnPositionUnsubscribe));
        }

        /// <summary>
        /// Immutable per-coin balance that holds the values computed in CreateAccountUpdate.
        /// </summary>
        private sealed class BalanceSnapshot : TradeSystem.Core.Account.IBalance
        {
            private readonly string asset;

            private readonly decimal free;

            private readonly decimal locked;

            private readonly decimal total;

            public string Asset
            {
                get
                {
                    return asset;
                }
            }

            public decimal Free
            {
                get
                {
                    return free;
                }
            }

            public decimal Locked
            {
                get
                {
                    return locked;
                }
            }

            public decimal Total
            {
                get
                {
                    return total;
                }
            }

            public BalanceSnapshot(string asset, decimal free, decimal locked, decimal total)
            {
                this.asset = asset;
                this.free = free;
                this.locked = locked;
                this.total = total;
            }
        }

        /// <summary>
        /// Account event that carries balances only. Positions is always empty, EventTime and
        /// LastAccountUpdateTime both hold the wallet message's creation time, and EventType and
        /// UpdateReason are fixed strings.
        /// </summary>
        private sealed class AccountPositionUpdate : TradeSystem.Core.UserData.IAccountPositionUpdate, TradeSystem.Core.UserData.IUserDataEvent
        {
            private readonly long eventTime;

            private readonly long lastAccountUpdateTime;

            private readonly global::System.Collections.Generic.IReadOnlyList<TradeSystem.Core.Account.IBalance> balances;

            public string EventType
            {
                get
                {
                    return "balanceUpdate";
                }
            }

            public long EventTime
            {
                get
                {
                    return eventTime;
                }
            }

            public long LastAccountUpdateTime
            {
                get
                {
                    return lastAccountUpdateTime;
                }
            }

            public string UpdateReason
            {
                get
                {
                    return "WALLET_BALANCE";
                }
            }

            public global::System.Collections.Generic.IReadOnlyList<TradeSystem.Core.Account.IBalance> Balances
            {
                get
                {
                    return balances;
                }
            }

            public global::System.Collections.Generic.IReadOnlyList<TradeSystem.Core.Account.IPosition> Positions
            {
                get
                {
                    return global::System.Array.Empty<TradeSystem.Core.Account.IPosition>();
                }
            }

            public AccountPositionUpdate(global::System.Collections.Generic.IReadOnlyList<TradeSystem.Core.Account.IBalance> balances, long time)
            {
                this.balances = balances;
                eventTime = time;
                lastAccountUpdateTime = time;
            }
        }

        /// <summary>
        /// Ties one observer's Subject subscription to the owning service, so unsubscribing both
        /// detaches the observer and drops the reference count. SubscribeExecutionObserver sets
        /// both fields right after construction.
        /// </summary>
        private sealed class ExecutionSubscriptionHandle
        {
            public global::System.IDisposable executionSubscription;

            public BybitLinearUserDataStreamService owner;

            public ExecutionSubscriptionHandle()
            {
            }

            internal void OnExecutionUnsubscribe()
            {
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(owner.log, "訂單/執行訂閱者取消訂閱");
                // Detaching before the release means this observer does not get the OnCompleted
                // that a zero count triggers.
                executionSubscription.Dispose();
                owner.ReleaseExecutionSubject();
            }
        }

        private sealed class PositionSubscriptionHandle
        {
            public global::System.IDisposable positionSubscription;

            public BybitLinearUserDataStreamService owner;

            public PositionSubscriptionHandle()
            {
            }

            internal void OnPositionUnsubscribe()
            {
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(owner.log, "餘額訂閱者取消訂閱");
                // Same order as the execution handle: the departing observer is removed before the
                // account subject may complete.
                positionSubscription.Dispose();
                owner.ReleaseAccountSubject();
            }
        }
    }
}
