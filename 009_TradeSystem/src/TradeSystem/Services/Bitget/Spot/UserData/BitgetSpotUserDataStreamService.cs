/*
 * Turns private websocket channel messages into Rx streams of execution reports and account
 * position updates. Order and plan-order channel messages both feed one shared execution subject,
 * and account messages feed a separate subject. Observable.Create defers the work until a caller
 * subscribes; AttachToSubject then creates the subject and channel subscriptions for the first
 * subscriber and counts later ones. When the count returns to zero, the channel subscriptions are
 * dropped but the subject is kept. Handlers deserialize the JSON, map it, read the subject under
 * the lock and push outside it. Dispose completes both subjects.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Spot.UserData.Dto;
using App.Strings;
using Balances;

namespace TradeSystem.Services.Bitget.Spot.UserData;

public sealed class BitgetSpotUserDataStreamService : Abstractions.UserData.IUserDataStreamService, Abstractions.UserData.IReconnectableUserDataStream, IDisposable
{
    private const string OrderChannelKey = "SPOT:orders:default";
    private const string PlanOrderChannelKey = "SPOT:orders-algo:default";
    private const string AccountChannelKey = "SPOT:account:default";

    private readonly BitgetPrivateWebSocketClient wsClient;
    private readonly ILogger<BitgetSpotUserDataStreamService> logger;
    /// <summary>
    /// Guards the subjects, channel subscriptions and subscriber counts, which are touched by
    /// subscribe, teardown, message handlers and Dispose.
    /// </summary>
    private readonly object syncRoot = new object();
    /// <summary>
    /// Created by the first execution attach and kept when subscribers drop to zero; only Dispose
    /// clears it.
    /// </summary>
    private Subject<IExecutionReport>? executionSubject;
    private IDisposable? orderSubscription;
    private IDisposable? planOrderSubscription;
    /// <summary>
    /// Counts live execution observers. The channel subscriptions exist only while this count is
    /// above zero.
    /// </summary>
    private int executionSubscriberCount;
    private Subject<IAccountPositionUpdate>? accountSubject;
    private IDisposable? accountSubscription;
    private int accountSubscriberCount;
    private bool isDisposed;

    public string ExchangeId => StringCache.GetText2();

    public BitgetSpotUserDataStreamService(BitgetPrivateWebSocketClient wsClient, ILogger<BitgetSpotUserDataStreamService> logger)
    {
        this.wsClient = wsClient;
        this.logger = logger;
        logger.LogInformation(StringCache.GetText75());
    }

    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        logger.LogInformation(StringCache.GetText76());
        // Each subscription calls AttachToSubject; the overload is picked by the observer's type.
        // The returned Action runs when that subscription is disposed.
        return Observable.Create<IExecutionReport>(observer => AttachToSubject(observer));
    }

    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
    {
        logger.LogInformation(StringCache.GetText77());
        return Observable.Create<IAccountPositionUpdate>(observer => AttachToSubject(observer));
    }

    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates()
    {
        // There is no balance or list-status source, so these streams complete at once without
        // values.
        return Observable.Empty<IBalanceUpdate>();
    }

    public IObservable<IListStatusUpdate> SubscribeListStatus()
    {
        return Observable.Empty<IListStatusUpdate>();
    }

    public Task ReconnectAsync()
    {
        // Returns a completed task right away; the reconnect runs inside the client and is not
        // awaited.
        wsClient.ForceReconnect();
        return Task.CompletedTask;
    }

    private void HandleOrderMessage(string json)
    {
        try
        {
            BitgetSpotOrderWsMessage? message = JsonSerializer.Deserialize<BitgetSpotOrderWsMessage>(json);
            // Messages with no data, or with an empty data list, are dropped silently.
            if (message?.Data == null || message.Data.Count == 0)
            {
                return;
            }

            Subject<IExecutionReport> subject;
            // The subject is snapshotted under the lock, and OnNext is called outside it so that
            // observer callbacks never run while the lock is held.
            lock (syncRoot)
            {
                subject = executionSubject!;
            }

            // Null before the first subscriber attaches and after Dispose; messages arriving then
            // are discarded.
            if (subject == null)
            {
                return;
            }

            foreach (var item in message.Data)
            {
                // An item the mapper can't turn into a report is skipped, and the rest of the
                // batch still goes out.
                IExecutionReport? report = BitgetSpotOrderMapper.MapOrderReport(item);
                if (report != null)
                {
                    logger.LogInformation(StringCache.GetText78(), report.OrderId, report.Symbol, report.OrderStatus, report.ExecutionType, report.LastExecutedPrice, report.LastExecutedQuantity, report.CumulativeFilledQuantity, report.CommissionAmount);
                    subject!.OnNext(report);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from parsing, mapping or an observer's OnNext, ends
            // processing of that message and is logged. The payload is cut to 300 characters plus
            // a suffix, so a 1000-character message logs only its first 300.
            logger.LogError(ex, StringCache.GetText79(), json.Length > 300 ? json[..300] + StringCache.GetText10() : json);
        }
    }

    private void HandlePlanOrderMessage(string json)
    {
        try
        {
            BitgetSpotPlanOrderWsMessage? message = JsonSerializer.Deserialize<BitgetSpotPlanOrderWsMessage>(json);
            if (message?.Data == null || message.Data.Count == 0)
            {
                return;
            }

            Subject<IExecutionReport> subject;
            lock (syncRoot)
            {
                subject = executionSubject!;
            }

            if (subject == null)
            {
                return;
            }

            foreach (var item in message.Data)
            {
                IExecutionReport? report = BitgetSpotPlanOrderMapper.MapPlanOrderReport(item);
                if (report != null)
                {
                    // Trigger price, execute price and size are logged from the raw item rather
                    // than the mapped report.
                    logger.LogInformation(StringCache.GetText80(), report.OrderId, report.Symbol, report.OrderStatus, report.ExecutionType, item.TriggerPrice, item.ExecutePrice, item.Size);
                    subject!.OnNext(report);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, StringCache.GetText81(), json.Length > 300 ? json[..300] + StringCache.GetText10() : json);
        }
    }

    private void HandleAccountMessage(string json)
    {
        try
        {
            BitgetSpotAccountWsMessage? message = JsonSerializer.Deserialize<BitgetSpotAccountWsMessage>(json);
            if (message == null)
            {
                return;
            }

            // The whole message becomes a single update; a null result means nothing to publish.
            var update = SpotAccountMapper.ConvertAccountUpdate(message);
            if (update == null)
            {
                return;
            }

            Subject<IAccountPositionUpdate> subject;
            lock (syncRoot)
            {
                subject = accountSubject!;
            }

            if (subject == null)
            {
                return;
            }

            logger.LogInformation(StringCache.GetText82(), update.Balances.Count, update.EventTime);
            subject.OnNext(update);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, StringCache.GetText83(), json.Length > 300 ? json[..300] + StringCache.GetText10() : json);
        }
    }

    public void Dispose()
    {
        // The flag is checked outside the lock, so only a repeat call that sees it already set
        // returns early.
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;

        lock (syncRoot)
        {
            orderSubscription?.Dispose();
            orderSubscription = null;

            planOrderSubscription?.Dispose();
            planOrderSubscription = null;

            accountSubscription?.Dispose();
            accountSubscription = null;

            // Observers receive completion before the subject is disposed and cleared. A later
            // message then finds null and is ignored.
            executionSubject?.OnCompleted();
            executionSubject?.Dispose();
            executionSubject = null;

            accountSubject?.OnCompleted();
            accountSubject?.Dispose();
            accountSubject = null;
        }

        logger.LogInformation(StringCache.GetText84());
    }

    /// <summary>
    /// The first attach creates the subject and subscribes both order channels. Every attach
    /// increments the count, so each channel is subscribed once no matter how many observers there
    /// are.
    /// </summary>
    private Action AttachToSubject(IObserver<IExecutionReport> observer)
    {
        Subject<IExecutionReport> subject;
        lock (syncRoot)
        {
            if (executionSubject == null)
            {
                executionSubject = new Subject<IExecutionReport>();
            }

            subject = executionSubject;
            executionSubscriberCount++;

            if (orderSubscription == null)
            {
                logger.LogInformation(StringCache.GetText85(), StringCache.GetText86());
                orderSubscription = wsClient.Subscribe(StringCache.GetText86(), HandleOrderMessage);
            }

            if (planOrderSubscription == null)
            {
                logger.LogInformation(StringCache.GetText85(), StringCache.GetText87());
                planOrderSubscription = wsClient.Subscribe(StringCache.GetText87(), HandlePlanOrderMessage);
            }
        }

        // The observer is added outside the lock, after the channels are already subscribed.
        IDisposable innerSubscription = subject.Subscribe(observer);

        // For example, with two observers, the first teardown leaves the count at 1 and keeps the
        // channels, and the second drops it to 0 and disposes both. The kept subject is reused by
        // the next attach, which subscribes again.
        return () =>
        {
            innerSubscription.Dispose();

            lock (syncRoot)
            {
                executionSubscriberCount--;
                if (executionSubscriberCount <= 0)
                {
                    // Clamped so that an extra teardown can't drive the count negative and stop
                    // the next attach from being counted correctly.
                    executionSubscriberCount = 0;
                    orderSubscription?.Dispose();
                    orderSubscription = null;
                    planOrderSubscription?.Dispose();
                    planOrderSubscription = null;
                    logger.LogInformation(StringCache.GetText262());
                }
            }
        };
    }

    /// <summary>
    /// Follows the same lifecycle as the execution overload, but manages the single account channel
    /// with its own subject and count.
    /// </summary>
    private Action AttachToSubject(IObserver<IAccountPositionUpdate> observer)
    {
        Subject<IAccountPositionUpdate> subject;
        lock (syncRoot)
        {
            if (accountSubject == null)
            {
                accountSubject = new Subject<IAccountPositionUpdate>();
            }

            subject = accountSubject;
            accountSubscriberCount++;

            if (accountSubscription == null)
            {
                logger.LogInformation(StringCache.GetText85(), StringCache.GetText88());
                accountSubscription = wsClient.Subscribe(StringCache.GetText88(), HandleAccountMessage);
            }
        }

        IDisposable innerSubscription = subject.Subscribe(observer);

        return () =>
        {
            // The observer is removed before the count changes, so it gets no updates after its
            // own teardown starts.
            innerSubscription.Dispose();

            lock (syncRoot)
            {
                accountSubscriberCount--;
                if (accountSubscriberCount <= 0)
                {
                    accountSubscriberCount = 0;
                    accountSubscription?.Dispose();
                    accountSubscription = null;
                    logger.LogInformation(StringCache.GetText263());
                }
            }
        };
    }
}
