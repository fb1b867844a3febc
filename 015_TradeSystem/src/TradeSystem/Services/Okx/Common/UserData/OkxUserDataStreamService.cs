/*
 * Turns OKX private WebSocket pushes into the program's execution-report and account-balance
 * streams for the one instrument type given at construction. The Subscribe methods create a shared
 * Rx Subject lazily. Under one lock, they register channel handlers on the private and business
 * clients the first time a handler is needed, and count subscribers so that the last teardown
 * unregisters them. The message handlers deserialize each push and convert every record through
 * the parse helpers into OkxExecutionReport or OkxAccountPositionUpdate. They push the results
 * into the matching Subject, and log and swallow any exception. Swap quantities are multiplied by
 * the contract size from the optional instrument service; other types use 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using AlgoOrderModels;
using App.Strings;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Okx;
using TradeSystem.Services.Okx.Swap.MarketData;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Okx.Common.UserData;

/// <summary>
/// OKX 私有 WebSocket 用户数据流服务
/// 委托公共层的OkxPrivateWebSocketClient处理登录和连接
/// Spot/Swap 复用，仅通过 instType 区分（"SPOT" / "SWAP"）
/// </summary>
public sealed class OkxUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
{
    /// <summary>
    /// _wsClient carries the orders and account channels and is the only client ReconnectAsync
    /// uses; _wsBusinessClient carries only the algo-order channel.
    /// </summary>
    private readonly OkxPrivateWebSocketClient _wsClient;
    private readonly OkxPrivateWebSocketClient _wsBusinessClient;
    /// <summary>
    /// Appended to the orders channel names, and compared with the GetString105 table string to
    /// switch on contract scaling and the swap log label.
    /// </summary>
    private readonly string _instType; // "SPOT" or "SWAP"
    private readonly ILogger _logger;
    /// <summary>
    /// One lock guards both subjects, both counters and all three channel handles.
    /// </summary>
    private readonly object _subscriberLock = new();

    public string ExchangeId => StringTable.GetString2();

    /// <summary>
    /// Used only as a log prefix; any _instType not equal to the GetString105 table string is
    /// labelled as spot.
    /// </summary>
    private string MarketTypeLabel => _instType == StringTable.GetString105() ? "WEBCMD/SWAP" : "WEBCMD/SPOT";

    /// <summary>
    /// Created on the first subscribe and kept when the count drops to zero, so later subscribers
    /// attach to the same instance; handlers skip OnNext while it is still null.
    /// </summary>
    private Subject<IExecutionReport>? _executionReportSubject;
    private IDisposable? _privateSubscription;
    /// <summary>
    /// Changed only inside _subscriberLock; when a teardown brings it to zero, both order channels
    /// are closed.
    /// </summary>
    private int _executionReportSubscribers = 0;

    private IDisposable? _businessSubscription;
    /// <summary>
    /// When this is null, every symbol gets contract size 1.
    /// </summary>
    private readonly OkxSwapInstrumentService? _swapInstrumentService;

    private Subject<IAccountPositionUpdate>? _accountPositionSubject;
    private IDisposable? _accountPositionSubscription;
    private int _accountPositionSubscribers = 0;

    public OkxUserDataStreamService(
        OkxPrivateWebSocketClient wsClient,
        OkxPrivateWebSocketClient wsBusinessClient,
        string instType,
        ILogger<OkxUserDataStreamService> logger,
        OkxSwapInstrumentService? swapInstrumentService = null)
    {
        _wsClient = wsClient;
        _wsBusinessClient = wsBusinessClient;
        _instType = instType;
        _logger = logger;
        _swapInstrumentService = swapInstrumentService;

        _logger.LogInformation("[{MarketType}] OkxUserDataStreamService created for {InstType}",
            MarketTypeLabel, _instType);
    }

    /// <summary>
    /// 获取合约面值（合约单位 / ctVal）
    /// 对于现货，返回 1
    /// </summary>
    private decimal GetContractSize(string symbol)
    {
        // Example: a swap instance with the service asks it for symbol X; a spot instance returns
        // 1, so a size of 2 stays 2.
        if (_instType != StringTable.GetString105() || _swapInstrumentService == null || string.IsNullOrEmpty(symbol))
        {
            return 1m;
        }

        return _swapInstrumentService.GetContractSizeOrDefault(symbol);
    }

    /// <summary>
    /// 订阅执行报告
    /// </summary>
    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        lock (_subscriberLock)
        {
            // Reuse a single Subject so later subscribers receive future reports
            if (_executionReportSubject == null)
            {
                _executionReportSubject = new Subject<IExecutionReport>();
            }

            // The count goes up when this method is called, and again for each further subscription
            // to the returned observable. An observable that is never subscribed never runs its teardown, so its
            // count is never given back and the channels stay open.
            _executionReportSubscribers++;

            // 只在首次订阅时注册 WebSocket 回调
            if (_privateSubscription == null)
            {
                // The name is a table prefix plus _instType, so spot and swap instances subscribe
                // to different orders channels.
                var privateChannel = StringTable.GetString109() + _instType;
                _logger.LogInformation(
                    "[{MarketType}] Subscribing private orders channel: {Channel}",
                    MarketTypeLabel,
                    privateChannel);

                // The stored handle doubles as the registered flag; the teardown disposes and
                // nulls it so a later subscriber registers again.
                _privateSubscription = _wsClient.Subscribe(privateChannel, _onPrivateOrderMessage);
            }

            // Also subscribe to business channel for algo/TP-SL order push
            if (_businessSubscription == null)
            {
                var businessChannel = StringTable.GetString111() + _instType;
                _logger.LogInformation(
                    "[{MarketType}] Subscribing business orders-algo channel: {Channel}",
                    MarketTypeLabel,
                    businessChannel);

                // Algo and TP/SL orders arrive on the second client, and _onBusinessOrderMessage
                // feeds them into the same subject as ordinary orders.
                _businessSubscription = _wsBusinessClient.Subscribe(businessChannel, _onBusinessOrderMessage);
            }
        }

        // Capture the exact Subject instance used for this subscriber and attach
        // cleanup logic to the returned observable instead of referencing the
        // field from the subscription function.
        var subject = _executionReportSubject!;

        _logger.LogInformation(
            "[{MarketType}] SubscribeExecutionReports setup, subject hashcode: {Hashcode}, HasObservers: {HasObservers}, total subscribers: {Subscribers}",
            MarketTypeLabel,
            subject.GetHashCode(),
            subject.HasObservers,
            _executionReportSubscribers);

        // countTaken belongs to this returned observable alone; it lets the first Subscribe use
        // the count already taken by the outer call.
        var countTaken = false;
        return Observable.Create<IExecutionReport>(observer =>
        {
            // The nested call re-enters _subscriberLock, which Monitor allows on the same thread.
            // It increments the counter and reopens the channels if a teardown closed them, and
            // the observable it returns is discarded. Example: one call then two subscribes gives
            // a count of 2, and disposing both brings it back to 0.
            lock (_subscriberLock)
            {
                // The call above counted the first subscription; each further one adds its own.
                if (countTaken) SubscribeExecutionReports();
                countTaken = true;
            }
            // A Subject does not replay, so this observer sees only reports pushed after this
            // line.
            var innerSubscription = subject.Subscribe(observer);

            _logger.LogInformation(
                "[{MarketType}] Observer attached, subject hashcode: {Hashcode}, HasObservers: {HasObservers}",
                MarketTypeLabel,
                subject.GetHashCode(),
                subject.HasObservers);

            return () =>
            {
                // The observer is detached before the count drops, so it receives nothing while
                // the channels are being closed.
                innerSubscription.Dispose();

                lock (_subscriberLock)
                {
                    // 按该 Subscribe 当前维度维护计数，避免服务释放时仍保留计数
                    _executionReportSubscribers -= 1;
                    // Clamping to 0 keeps the counter from going negative if teardowns outnumber
                    // counted subscriptions.
                    if (_executionReportSubscribers <= 0)
                    {
                        _executionReportSubscribers = 0;
                        // Both order channel handles are released together; the subject is kept
                        // for later subscribers.
                        _privateSubscription?.Dispose();
                        _privateSubscription = null;
                        _businessSubscription?.Dispose();
                        _businessSubscription = null;

                        _logger.LogInformation(
                            "[{MarketType}] Last ExecutionReport subscriber removed, private & business channels unsubscribed",
                            MarketTypeLabel);
                    }
                }
            };
        });
    }

    /// <summary>
    /// 订阅账户持仓快照（/v5/account channel）
    /// </summary>
    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
    {
        // Uses the same scheme as SubscribeExecutionReports, with its own subject, its own counter
        // and one channel on _wsClient.
        lock (_subscriberLock)
        {
            if (_accountPositionSubject == null)
            {
                _accountPositionSubject = new Subject<IAccountPositionUpdate>();
            }

            _accountPositionSubscribers++;

            if (_accountPositionSubscription == null)
            {
                // Unlike the orders channels, this name has no _instType suffix.
                var accountChannel = StringTable.GetString114();
                _logger.LogInformation(
                    "[{MarketType}] Subscribing private orders channel: {Channel}",
                    MarketTypeLabel,
                    accountChannel);

                _accountPositionSubscription = _wsClient.Subscribe(accountChannel, _onAccountMessage);
            }
        }

        var subject = _accountPositionSubject!;

        var countTaken = false;
        return Observable.Create<IAccountPositionUpdate>(observer =>
        {
            // As in SubscribeExecutionReports, only second and later subscriptions of this
            // observable add to the count, through a reentrant nested call.
            lock (_subscriberLock)
            {
                // The call above counted the first subscription; each further one adds its own.
                if (countTaken) SubscribeAccountPositions();
                countTaken = true;
            }
            var innerSubscription = subject.Subscribe(observer);

            return () =>
            {
                innerSubscription.Dispose();

                lock (_subscriberLock)
                {
                    // Reaching zero releases only the account channel; the execution-report
                    // channels have their own counter.
                    _accountPositionSubscribers -= 1;
                    if (_accountPositionSubscribers <= 0)
                    {
                        _accountPositionSubscribers = 0;
                        _accountPositionSubscription?.Dispose();
                        _accountPositionSubscription = null;

                        _logger.LogInformation(
                            "[{MarketType}] Last AccountPosition subscriber removed, account channel unsubscribed",
                            MarketTypeLabel);
                    }
                }
            };
        });
    }

    /// <summary>
    /// 余额更新不通过此服务推送
    /// </summary>
    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates()
    {
        // Completes at once with no items; balances reach callers through
        // SubscribeAccountPositions instead.
        return Observable.Empty<IBalanceUpdate>();
    }

    /// <summary>
    /// 列表状态更新不通过此服务推送
    /// </summary>
    public IObservable<IListStatusUpdate> SubscribeListStatus()
    {
        // Completes at once with no items.
        return Observable.Empty<IListStatusUpdate>();
    }

    /// <summary>
    /// 重连用户数据流
    /// 委托给WebSocket客户端处理
    /// </summary>
    public Task ReconnectAsync()
    {
        // Only _wsClient is told to reconnect, and the task is already complete when returned;
        // nothing here awaits the new connection.
        _wsClient.ForceReconnect();
        return Task.CompletedTask;
    }

    /// <summary>
    /// 处理私有订单消息 (/v5/private domain)
    /// </summary>
    private void _onPrivateOrderMessage(string message)
    {
        try
        {
            // Pushes that deserialize to null, or that carry no data array, are ignored.
            var response = JsonSerializer.Deserialize<OkxBillsResponse>(message);
            if (response?.Data == null)
            {
                return;
            }

            foreach (var item in response.Data)
            {
                var report = _parseOrder(item);
                // Records lacking InstId or OrdId come back null and are dropped without logging.
                if (report != null)
                {
                    _logger.LogInformation(
                        "[{MarketType}] Order update: OrderId={OrderId}, Symbol={Symbol}, State={State}, Type={Type}, FillPx={FillPx}, FillSz={FillSz}, Fee={Fee}, subscribers={Subscribers}",
                        MarketTypeLabel,
                        item.OrdId, item.InstId, item.State, report.ExecutionType,
                        item.FillPx, item.FillSz, item.Fee, _executionReportSubscribers);
                    // If no subject exists yet the report is dropped; OnNext runs subscribers
                    // synchronously on this callback.
                    _executionReportSubject?.OnNext(report);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by a subscriber during OnNext, lands here and
            // skips the remaining items of this message, but later messages are still handled.
            _logger.LogError(ex, "[{MarketType}] Error processing private order message", MarketTypeLabel);
        }
    }

    /// <summary>
    /// 处理订单消息 (/v5/business domain) — SWAP Algo TP/SL orders
    /// </summary>
    private void _onBusinessOrderMessage(string message)
    {
        try
        {
            _logger.LogInformation(
                "[{MarketType}] Business order-algo message: {Message}",
                MarketTypeLabel,
                message.Length > 500 ? message.Substring(0, 500) + "..." : message);

            // The business payload is read as an ItemsEnvelope whose items are AlgoOrderDetail
            // records for _parseOrdersAlgoData.
            var response = JsonSerializer.Deserialize<ItemsEnvelope>(message);
            if (response?.Data == null)
            {
                _logger.LogWarning(
                    "[{MarketType}] Business order-algo message has no data",
                    MarketTypeLabel);
                return;
            }

            _logger.LogInformation(
                "[{MarketType}] Business order-algo message parsed: DataCount={DataCount}",
                MarketTypeLabel,
                response.Data.Count);

            foreach (var item in response.Data)
            {
                _logger.LogInformation(
                    "[{MarketType}] Business order-algo item: AlgoId={AlgoId}, InstId={InstId}, State={State}, OrdType={OrdType}, Side={Side}, Sz={Sz}, TpTriggerPx={TpTriggerPx}, SlTriggerPx={SlTriggerPx}, AlgoClOrdId={AlgoClOrdId}",
                    MarketTypeLabel,
                    item.AlgoId,
                    item.InstId,
                    item.State,
                    item.OrdType,
                    item.Side,
                    item.Sz,
                    item.TpTriggerPx,
                    item.SlTriggerPx,
                    item.AlgoClOrdId);

                var report = _parseOrdersAlgoData(item);
                if (report != null)
                {
                    _logger.LogInformation(
                        "[{MarketType}] Business order-algo parsed: OrderId={OrderId}, Symbol={Symbol}, OrderStatus={OrderStatus}, ExecutionType={ExecutionType}, OrderType={OrderType}, ClientOrderId={ClientOrderId}",
                        MarketTypeLabel,
                        report.OrderId,
                        report.Symbol,
                        report.OrderStatus,
                        report.ExecutionType,
                        report.OrderType,
                        report.ClientOrderId);

                    // Algo reports go into the same subject as ordinary orders, so subscribers see
                    // both kinds in one stream.
                    _executionReportSubject?.OnNext(report);
                }
                else
                {
                    _logger.LogWarning(
                        "[{MarketType}] Business order-algo skip: AlgoId={AlgoId}, InstId={InstId}",
                        MarketTypeLabel,
                        item.AlgoId,
                        item.InstId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{MarketType}] Error processing business order message: {Message}",
                MarketTypeLabel,
                message.Length > 300 ? message.Substring(0, 300) + "..." : message);
        }
    }

    /// <summary>
    /// 处理账户消息 (/v5/private account channel)
    /// </summary>
    private void _onAccountMessage(string message)
    {
        try
        {
            var response = JsonSerializer.Deserialize<OkxAccountResponse>(message);
            // An empty data list also returns early, so no update is pushed.
            if (response?.Data == null || response.Data.Count == 0)
            {
                return;
            }

            foreach (var item in response.Data)
            {
                var update = _parseAccount(item);
                if (update != null)
                {
                    // Items with no balance details parse to null and are skipped.
                    _accountPositionSubject?.OnNext(update);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{MarketType}] Error processing account snapshot", MarketTypeLabel);
        }
    }

    /// <summary>
    /// 解析订单数据为统一的ExecutionReport
    /// </summary>
    private OkxExecutionReport? _parseOrder(OrderRecord order)
    {
        // Without InstId or OrdId there is no symbol or order id to report, so the record is
        // skipped.
        if (string.IsNullOrEmpty(order.InstId) ||
            string.IsNullOrEmpty(order.OrdId))
        {
            return null;
        }

        // 解析数值
        var tradeId = _parseLong(order.OrdId);
        // OrdId, parsed into the local named tradeId, becomes the report's orderId, and the
        // record's TradeId becomes its tradeId; missing or unparseable ids become 0.
        var execTradeId = _parseLong(order.TradeId);
        var uTime = _parseLong(order.UTime);   // order.updateTime
        var cTime = _parseLong(order.CTime); // order.createdTime

        // A missing or unknown side maps to Buy.
        var side = order.Side switch
        {
            "buy" => OrderSide.Buy,
            "sell" => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        // The GetString129 table value is matched through a guard, because a switch constant
        // pattern cannot call a method; fok, ioc and unknown types map to Limit. In the state
        // switch below, live and any unknown state give New, while partially_filled and filled
        // both give ExecutionType.Trade.
        var orderType = order.OrdType switch
        {
            "market" => OrderType.Market,
            "limit" => OrderType.Limit,
            _ when order.OrdType == StringTable.GetString129() => OrderType.LimitMaker,
            "fok" => OrderType.Limit,  // 全部成交或取消订单，归类为LIMIT
            "ioc" => OrderType.Limit,  // 立即成交并取消剩余，归类为LIMIT
            _ => OrderType.Limit
        };

        // 根据状态确定执行类型
        var (orderStatus, execType) = order.State switch
        {
            "live" => (OrderStatus.New, ExecutionType.New),
            "partially_filled" => (OrderStatus.PartiallyFilled, ExecutionType.Trade),
            "filled" => (OrderStatus.Filled, ExecutionType.Trade),
            "canceled" => (OrderStatus.Canceled, ExecutionType.Canceled),
            _ => (OrderStatus.New, ExecutionType.New)
        };

        // 转换为统一单位：SWAP需乘以ctVal，SPOT为1
        var contractSize = GetContractSize(order.InstId);
        // Example: a swap Sz of "5" with contract size 0.01 gives 0.05; FillSz and AccFillSz scale
        // the same way, and prices are not scaled.
        var quantity = _parseDecimal(order.Sz) * contractSize;
        var price = _parseDecimal(order.Px);
        var lastFilledQty = _parseDecimal(order.FillSz) * contractSize;
        var lastFilledPrice = _parseDecimal(order.FillPx);
        var cumFilledQty = _parseDecimal(order.AccFillSz) * contractSize;
        // The sign of the fee is dropped: "-0.02" becomes 0.02.
        var commission = Math.Abs(_parseDecimal(order.Fee));

        // 解析可选的PnL字段
        decimal? pnl = null;
        // Pnl stays null when missing or unparseable, unlike the other numbers, which become 0.
        if (!string.IsNullOrEmpty(order.Pnl) && decimal.TryParse(order.Pnl, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedPnl))
        {
            pnl = parsedPnl;
        }

        // Both eventTime and transactionTime take the order's update time.
        return new OkxExecutionReport(
            eventTime: uTime,
            transactionTime: uTime,
            symbol: order.InstId,  // 统一格式，SPOT保留InstId
            clientOrderId: order.ClOrdId ?? string.Empty,
            side: side,
            orderType: orderType,
            orderQuantity: quantity,
            orderPrice: price,
            orderStatus: orderStatus,
            executionType: execType,
            orderId: tradeId,
            lastFilledQuantity: lastFilledQty,
            lastFilledPrice: lastFilledPrice,
            cumulativeFilledQuantity: cumFilledQty,
            orderCreationTime: cTime,
            tradeId: execTradeId,
            commission: commission,
            commissionAsset: order.FeeCcy,
            pnl: pnl);
    }

    /// <summary>
    /// 解析SWAP Algo订单（business channel）为统一的ExecutionReport
    /// </summary>
    private OkxExecutionReport? _parseOrdersAlgoData(AlgoOrderDetail order)
    {
        // Without InstId or AlgoId there is no symbol or order id to report, so the record is
        // skipped.
        if (string.IsNullOrEmpty(order.InstId) ||
            string.IsNullOrEmpty(order.AlgoId))
        {
            return null;
        }

        var algoId = _parseLong(order.AlgoId);
        var cTime = _parseLong(order.CTime);
        var triggerTime = _parseLong(order.TriggerTime);
        // Example: a missing TriggerTime, or one of "0", falls back to the creation time.
        var eventTime = triggerTime > 0 ? triggerTime : cTime;

        var side = order.Side switch
        {
            "buy" => OrderSide.Buy,
            "sell" => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        // OkxExecutionReport 的 OrderType 枚举没有 StopMarket/TakeProfitMarket
        // 因此映射为 StopLoss/TakeProfit（触发后市价成交）
        OrderType orderType;
        // Only presence is checked; the trigger values themselves are parsed below.
        bool hasTpTrigger = !string.IsNullOrEmpty(order.TpTriggerPx);
        bool hasSlTrigger = !string.IsNullOrEmpty(order.SlTriggerPx);

        // Example: TpTriggerPx "100" with no SlTriggerPx and a TpOrdPx of "-1" or empty gives
        // TakeProfit, while a TpOrdPx of "99" gives TakeProfitLimit. Both triggers, or neither,
        // give StopLoss.
        if (hasTpTrigger && !hasSlTrigger)
            orderType = (order.TpOrdPx == "-1" || string.IsNullOrEmpty(order.TpOrdPx))
                ? OrderType.TakeProfit : OrderType.TakeProfitLimit;
        else if (hasSlTrigger && !hasTpTrigger)
            orderType = (order.SlOrdPx == "-1" || string.IsNullOrEmpty(order.SlOrdPx))
                ? OrderType.StopLoss : OrderType.StopLossLimit;
        else
            orderType = OrderType.StopLoss;

        // orderPrice carries the trigger price. With both triggers set, SlTriggerPx wins; with
        // neither, the result is 0 whichever one is null.
        var stopPrice = hasTpTrigger && !hasSlTrigger ? _parseDecimal(order.TpTriggerPx)
            : hasSlTrigger && !hasTpTrigger ? _parseDecimal(order.SlTriggerPx)
            : _parseDecimal(order.SlTriggerPx ?? order.TpTriggerPx);

        // effective maps to Filled, order_failed maps to Rejected, and unknown states map to New.
        var (orderStatus, execType) = order.State switch
        {
            "live" => (OrderStatus.New, ExecutionType.New),
            "effective" => (OrderStatus.Filled, ExecutionType.Trade),
            "partially_effective" => (OrderStatus.PartiallyFilled, ExecutionType.Trade),
            "canceled" => (OrderStatus.Canceled, ExecutionType.Canceled),
            "order_failed" => (OrderStatus.Rejected, ExecutionType.Rejected),
            _ => (OrderStatus.New, ExecutionType.New)
        };

        // 转换为统一单位
        var contractSize = GetContractSize(order.InstId);
        var quantity = _parseDecimal(order.Sz) * contractSize;
        // Only Filled reports the whole quantity as filled; partially_effective reports 0. The
        // last-fill fields are always 0, tradeId is -1 and commission is 0, and neither pnl nor
        // commissionAsset is passed.
        var cumFilledQty = orderStatus == OrderStatus.Filled ? quantity : decimal.Zero;

        return new OkxExecutionReport(
            eventTime: eventTime,
            transactionTime: eventTime,
            symbol: order.InstId,  // 统一格式，SPOT保留InstId
            clientOrderId: order.AlgoClOrdId ?? string.Empty,
            side: side,
            orderType: orderType,
            orderQuantity: quantity,
            orderPrice: stopPrice,
            orderStatus: orderStatus,
            executionType: execType,
            orderId: algoId,
            lastFilledQuantity: decimal.Zero,
            lastFilledPrice: decimal.Zero,
            cumulativeFilledQuantity: cumFilledQty,
            orderCreationTime: cTime,
            tradeId: -1,
            commission: decimal.Zero);
    }

    /// <summary>
    /// 解析账户余额数据为统一的AccountPositionUpdate
    /// </summary>
    private static OkxAccountPositionUpdate? _parseAccount(OkxAccountBalance account)
    {
        // An account entry without details yields no update at all.
        if (account.Details == null || account.Details.Count == 0)
        {
            return null;
        }

        var uTime = _parseLong(account.UTime);
        // Details without Ccy are skipped, so if every entry lacks one, the update carries an
        // empty list rather than being null.
        var balances = new List<IBalance>(account.Details.Count);

        foreach (var detail in account.Details)
        {
            if (string.IsNullOrEmpty(detail.Ccy))
            {
                continue;
            }

            var free = _parseDecimal(detail.AvailBal);
            // Example: FrozenBal "5" and OrdFrozen "2" give locked 7; free is AvailBal alone.
            var locked = _parseDecimal(detail.FrozenBal) + _parseDecimal(detail.OrdFrozen);
            balances.Add(new OkxBalance(detail.Ccy, free, locked));
        }

        return new OkxAccountPositionUpdate(uTime, balances);
    }

    /// <summary>
    /// 解析decimal值
    /// </summary>
    private static decimal _parseDecimal(string? value)
    {
        // Null, empty or unparseable input gives 0; NumberStyles.Any also accepts currency
        // symbols, thousands separators, exponents and parentheses.
        if (string.IsNullOrEmpty(value))
            return decimal.Zero;
        _ = decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result);
        return result;
    }

    /// <summary>
    /// 解析long值
    /// </summary>
    private static long _parseLong(string? value)
    {
        // NumberStyles.Integer rejects a decimal point, so "12.5" gives 0, as does an out-of-range
        // value.
        if (string.IsNullOrEmpty(value))
            return 0L;
        _ = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result);
        return result;
    }

    /// <summary>
    /// Releases the three channel registrations, then both subjects; the counters and fields are
    /// left unchanged.
    /// </summary>
    public void Dispose()
    {
        _privateSubscription?.Dispose();
        _businessSubscription?.Dispose();
        _accountPositionSubscription?.Dispose();
        _executionReportSubject?.Dispose();
        _accountPositionSubject?.Dispose();
    }
}
