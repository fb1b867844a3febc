/*
 * Turns Hyperliquid private WebSocket channels into execution reports and account updates for one
 * market type. SubscribeExecutionReports and SubscribeAccountPositions share one Rx subject per
 * stream and reference-count subscribers, so channel subscriptions are opened by the first
 * subscriber and closed by the last. Order status and fill messages are deduplicated, enriched
 * with cached OrderMeta and published as reports. When a status names an order that is not cached,
 * its meta is rebuilt from the client order id prefix or from a throttled frontendOpenOrders
 * request. ReconnectAsync clears the dedup sets and cached meta for finished orders before forcing
 * a reconnect, so replayed state is processed again.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Hyperliquid.Common.Trading;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// User-data stream Hyperliquid (WebSocket): статусы ордеров (orderUpdates),
/// филлы (userFills), состояние аккаунта (clearinghouseState / spotState).
/// </summary>
public sealed class HyperliquidUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
{
    private const string OrderUpdatesChannel = "orderUpdates";
    private const string UserFillsChannel = "userFills";
    private const string ClearinghouseChannel = "clearinghouseState";
    private const string SpotStateChannel = "spotState";
    /// <summary>
    /// Minimum gap between frontendOpenOrders requests made by FetchOpenOrderAsync.
    /// </summary>
    private static readonly TimeSpan MetaFetchThrottle = TimeSpan.FromSeconds(2);

    private readonly HyperliquidPrivateWebSocketClient _wsClient;
    private readonly HyperliquidUserInfoClient _info;
    private readonly ICredentialStorage _credentialStorage;
    private readonly MarketType _marketType;
    private readonly ILogger<HyperliquidUserDataStreamService> _logger;
    /// <summary>
    /// Guards the subjects, channel subscriptions and subscriber counts, which are shared by every
    /// subscribe and unsubscribe path.
    /// </summary>
    private readonly object _sync = new();

    // Метаданные выставленных ордеров (TP/SL, ReduceOnly) — orderUpdates триггеров не несёт.
    private readonly ConcurrentDictionary<long, OrderMeta> _orders = new();
    /// <summary>
    /// Keys have the form "oid:status:statusTimestamp", so the same status repeated with a new
    /// timestamp still passes.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seenStatuses = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by trade id, so a fill that is delivered again is published once.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _seenFills = new();
    /// <summary>
    /// Serializes FetchOpenOrderAsync so the throttle measured from _lastMetaFetchUtc holds across
    /// concurrent callers.
    /// </summary>
    private readonly SemaphoreSlim _metaLock = new(1, 1);
    private DateTime _lastMetaFetchUtc = DateTime.MinValue;

    /// <summary>
    /// Created on first subscription and kept after the last unsubscribe, so later subscribers
    /// reuse it; only Dispose completes it and clears it.
    /// </summary>
    private Subject<IExecutionReport>? _orderSubject;
    private IDisposable? _wsOrderSubscription;
    private IDisposable? _wsFillSubscription;
    /// <summary>
    /// Counts the current observers of the execution report stream; when it reaches zero, both the
    /// orderUpdates and userFills subscriptions are closed.
    /// </summary>
    private int _orderSubscriberCount;

    /// <summary>
    /// Same lifecycle as _orderSubject, but for account updates from clearinghouseState or
    /// spotState.
    /// </summary>
    private Subject<IAccountPositionUpdate>? _accountSubject;
    private IDisposable? _wsAccountSubscription;
    private int _accountSubscriberCount;

    private bool _disposed;

    public HyperliquidUserDataStreamService(
        HyperliquidPrivateWebSocketClient wsClient,
        HyperliquidUserInfoClient info,
        ICredentialStorage credentialStorage,
        MarketType marketType,
        ILogger<HyperliquidUserDataStreamService> logger)
    {
        _wsClient = wsClient;
        _info = info;
        _credentialStorage = credentialStorage;
        _marketType = marketType;
        _logger = logger;

        _logger.LogInformation(Tag + " UserDataStreamService инициализирован");
    }

    /// <summary>Кэширует метаданные выставленного ордера для дополнения отчётов (TP/SL, ReduceOnly).</summary>
    public void RememberOrder(long oid, OrderMeta meta) => _orders[oid] = meta;

    public string ExchangeId => "Hyperliquid";
    public MarketType MarketType => _marketType;

    /// <summary>
    /// Prefix for every log line; the label comes from the market type, so futures and spot
    /// instances can be told apart.
    /// </summary>
    private string Tag => "[Service] [Hyperliquid] [" + HyperliquidCatalog.Label(_marketType) + "] [UserData]";

    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        // The body runs once for each subscriber, because Observable.Create defers it until
        // Subscribe is called.
        return Observable.Create<IExecutionReport>(observer =>
        {
            Subject<IExecutionReport> subject;
            lock (_sync)
            {
                _orderSubject ??= new Subject<IExecutionReport>();
                subject = _orderSubject;
                _orderSubscriberCount++;

                // Both channels are opened together, because fill reports use the meta cached from
                // status handling.
                if (_wsOrderSubscription is null)
                    _wsOrderSubscription = _wsClient.Subscribe(OrderUpdatesChannel, OnOrderUpdates);
                if (_wsFillSubscription is null)
                    _wsFillSubscription = _wsClient.Subscribe(UserFillsChannel, OnUserFills);
            }

            // Subscribes outside the lock, so _sync is not held while the observer is attached.
            var subscription = subject.Subscribe(observer);
            return () =>
            {
                subscription.Dispose();
                lock (_sync)
                {
                    // Clamping to zero keeps the count from going negative, so the next subscriber
                    // still counts as the first and reopens the channels.
                    if (--_orderSubscriberCount <= 0)
                    {
                        _orderSubscriberCount = 0;
                        _wsOrderSubscription?.Dispose();
                        _wsOrderSubscription = null;
                        _wsFillSubscription?.Dispose();
                        _wsFillSubscription = null;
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

                // Futures accounts listen to clearinghouseState and every other market type
                // listens to spotState; the result is stored, so only the first subscriber opens a
                // channel.
                _wsAccountSubscription ??= _marketType == MarketType.Futures
                    ? _wsClient.Subscribe(ClearinghouseChannel, OnClearinghouseState)
                    : _wsClient.Subscribe(SpotStateChannel, OnSpotState);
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
                    }
                }
            };
        });
    }

    /// <summary>
    /// Balance changes are not sent on this stream; they arrive inside the account updates built
    /// from clearinghouseState and spotState.
    /// </summary>
    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() => Observable.Empty<IBalanceUpdate>();

    public IObservable<IListStatusUpdate> SubscribeListStatus() => Observable.Empty<IListStatusUpdate>();

    public Task ReconnectAsync()
    {
        _logger.LogInformation(Tag + " Принудительное переподключение");
        // Dedup sets are cleared before reconnecting so the replayed state is processed afresh;
        // only finished orders' meta is dropped, so live orders keep their stop price, reduce-only
        // flag and fill total.
        foreach (var (oid, meta) in _orders)
            if (meta.FinalFilled is not null)
                _orders.TryRemove(oid, out _);
        _seenStatuses.Clear();
        _seenFills.Clear();
        // Returns at once without waiting for the connection to come back; the fresh state then
        // arrives through the normal handlers.
        _wsClient.ForceReconnect();
        return Task.CompletedTask;
    }

    // --- orderUpdates ---

    private void OnOrderUpdates(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A message whose root is not an array is ignored without logging.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return;

            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                if (!entry.TryGetProperty("order", out var orderElement))
                    continue;
                var order = HyperliquidUserInfoClient.ParseOrder(orderElement);
                // Entries whose order cannot be parsed, or whose coin maps to a different market
                // type, are skipped, so each instance reports only its own market.
                if (order is null || HyperliquidUserInfoClient.MarketTypeOf(order.Coin) != _marketType)
                    continue;

                // A missing status becomes an empty string, which MapStatus maps to New; a missing
                // timestamp becomes 0.
                var status = HyperliquidJson.ReadString(entry, "status") ?? string.Empty;
                var statusTimestamp = HyperliquidJson.ReadInt64(entry, "statusTimestamp", 0);

                // Дедупликация реконнекта: снапшот переотдаёт текущие статусы стримом.
                if (!_seenStatuses.TryAdd($"{order.Oid}:{status}:{statusTimestamp}", 0))
                    continue;

                // Started without being awaited, so the loop is not blocked by symbol lookups or
                // meta fetches. Reports for different entries can therefore be published in a
                // different order from the one they arrived in. Exceptions are caught inside.
                _ = EmitStatusAsync(order, status, statusTimestamp);
            }
        }
        catch (Exception ex)
        {
            // The payload is cut to its first 300 characters, followed by an ellipsis, to keep the
            // log line short.
            _logger.LogError(ex, Tag + " Ошибка обработки orderUpdates: {Preview}",
                json.Length > 300 ? json[..300] + "…" : json);
        }
    }

    private async Task EmitStatusAsync(HyperliquidOpenOrder order, string status, long statusTime)
    {
        try
        {
            // Coins missing from the symbol catalog produce no report, only a debug log line.
            var symbol = await _info.SymbolAsync(order.Coin, CancellationToken.None).ConfigureAwait(false);
            if (symbol is null)
            {
                _logger.LogDebug(Tag + " orderUpdates: монета {Coin} вне каталога — пропуск", order.Coin);
                return;
            }

            var meta = await ResolveMetaAsync(order, status).ConfigureAwait(false);
            var (orderStatus, executionType, triggered) = MapStatus(status);

            // Terminal statuses drop the cached meta once the fills add up to the executed
            // quantity; until then it stays for the fills still being processed, and the fill that
            // completes the total drops it.
            if (orderStatus is OrderStatus.Filled or OrderStatus.Canceled
                or OrderStatus.Expired or OrderStatus.Rejected)
            {
                // Locks the same meta instance that EmitFillAsync locks, so Filled and FinalFilled
                // are read and written together.
                lock (meta)
                {
                    // Executed size is the original size minus the remaining size, using the
                    // cached OrigSz when the update reports 0. For example, 10 original with 4
                    // remaining gives FinalFilled 6.
                    meta.FinalFilled = Math.Max(0m, (order.OrigSz > 0 ? order.OrigSz : meta.OrigSz) - order.Sz);
                    // If fills already add up to 6 the meta is dropped now; otherwise the fill
                    // that brings Filled to 6 drops it.
                    if (meta.Filled >= meta.FinalFilled)
                        _orders.TryRemove(order.Oid, out _);
                }
            }

            var origQty = order.OrigSz > 0 ? order.OrigSz : meta.OrigSz;
            // Clamped at zero, so a remaining size larger than the original never reports a
            // negative executed quantity.
            var executedQty = Math.Max(0m, origQty - order.Sz);

            // Time in force is always reported as GTC, and the raw exchange status string is
            // passed last.
            var report = new HyperliquidExecutionReport(
                OrderUpdatesChannel, statusTime, symbol,
                meta.ClientOrderId, order.Side, meta.OrderType, TimeInForce.GTC,
                origQty, order.LimitPx, meta.StopPrice,
                executionType, orderStatus,
                order.Oid, 0m, executedQty, 0m,
                0m, null, statusTime, -1L, false, false,
                triggered, null, meta.ReduceOnly, status);

            _logger.LogInformation(Tag + " orderUpdates: oid={Oid} {Symbol} {Side} {Type} status={Raw}→{Status} px={Px} orig={Orig} rem={Rem} cid={Cid}",
                order.Oid, symbol, order.Side, meta.OrderType, status, orderStatus, order.LimitPx, origQty, order.Sz, meta.ClientOrderId);

            Publish(report);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка эмита статуса oid={Oid}", order.Oid);
        }
    }

    private async Task<OrderMeta> ResolveMetaAsync(HyperliquidOpenOrder order, string status)
    {
        // A cached entry may come from RememberOrder, an earlier fallback, or the list loaded by
        // FetchOpenOrderAsync.
        if (_orders.TryGetValue(order.Oid, out var cached))
            return cached;

        // Ордер выставлен вне этого процесса: восстанавливаем метаданные из префикса cloid,
        // а для «живых» ордеров — разово из frontendOpenOrders (OrderType и TP/SL).
        var clientOrderId = HyperliquidOrderIds.FromCloid(order.Cloid);
        // A client order id with an unknown prefix gives Regular. Unknown means there is no client
        // order id at all.
        var hint = HintFromPrefix(HyperliquidOrderIds.ExtractPrefix(clientOrderId), !string.IsNullOrEmpty(clientOrderId));

        // A fetch is made only for orders that have no client id and are still open, because
        // orders that are no longer open are not in frontendOpenOrders.
        if (hint == ActiveOrderKindHint.Unknown && string.Equals(status, "open", StringComparison.Ordinal))
        {
            var full = await FetchOpenOrderAsync(order.Oid).ConfigureAwait(false);
            if (full is not null)
            {
                var meta = MetaFromOpenOrder(full, clientOrderId);
                _orders[order.Oid] = meta;
                return meta;
            }
        }

        // Fallback meta: PS and SL prefixes map to StopLoss, TP to TakeProfit and all others to
        // Limit. The stop price is 0, and only SL and TP are marked reduce-only.
        var fallback = new OrderMeta(
            clientOrderId,
            hint switch
            {
                ActiveOrderKindHint.PendingStop or ActiveOrderKindHint.StopLoss => OrderType.StopLoss,
                ActiveOrderKindHint.TakeProfit => OrderType.TakeProfit,
                _ => OrderType.Limit
            },
            0m,
            ReduceOnly: hint is ActiveOrderKindHint.StopLoss or ActiveOrderKindHint.TakeProfit,
            IsPositionTpsl: false,
            OrigSz: order.OrigSz);
        // The fallback is cached too, so later messages for the same oid do not fetch again.
        _orders[order.Oid] = fallback;
        return fallback;
    }

    /// <summary>Восстановление метаданных из полного статусного ордера (frontendOpenOrders).</summary>
    public static OrderMeta MetaFromOpenOrder(HyperliquidOpenOrder o, string? clientOrderId)
    {
        // Trigger orders become take-profit or stop-loss, with the Limit variant when the type
        // text contains "Limit". For example, a non-TP trigger with "Stop Limit" becomes
        // StopLossLimit. Other orders are Market if the text contains "Market" and Limit
        // otherwise.
        var type = o.IsTrigger
            ? (o.IsTakeProfit
                ? (o.OrderType.Contains("Limit", StringComparison.OrdinalIgnoreCase)
                    ? OrderType.TakeProfitLimit
                    : OrderType.TakeProfit)
                : (o.OrderType.Contains("Limit", StringComparison.OrdinalIgnoreCase)
                    ? OrderType.StopLossLimit
                    : OrderType.StopLoss))
            : (o.OrderType.Contains("Market", StringComparison.OrdinalIgnoreCase)
                ? OrderType.Market
                : OrderType.Limit);

        // The part already filled counts into the running total, so later fills report the whole
        // cumulative quantity.
        return new OrderMeta(clientOrderId, type, o.TriggerPx, o.ReduceOnly, o.IsPositionTpsl, o.OrigSz)
        {
            Filled = Math.Max(0m, o.OrigSz - o.Sz)
        };
    }

    /// <summary>
    /// Актуальный ордер из <c>frontendOpenOrders</c>; null, если уже не на книге (исполнен/отменён).
    /// Запросы идут по очереди с паузой не менее <see cref="MetaFetchThrottle"/>.
    /// Полученный список заодно прогревает кеш — следующие сообщения берут мету без новых запросов.
    /// </summary>
    private async Task<HyperliquidOpenOrder?> FetchOpenOrderAsync(long oid)
    {
        // Without valid credentials the method returns null before taking the semaphore, and the
        // caller falls back to prefix-based meta.
        var user = await UserAsync().ConfigureAwait(false);
        if (user is null)
            return null;

        await _metaLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Example: if the last request was 0.5 s ago, this waits 1.5 s; if it was more than 2
            // s ago, the wait is negative and is skipped.
            var wait = MetaFetchThrottle - (DateTime.UtcNow - _lastMetaFetchUtc);
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait).ConfigureAwait(false);
            // Stamped before the request, so a failed request still counts toward the throttle.
            _lastMetaFetchUtc = DateTime.UtcNow;

            var orders = await _info.FrontendOpenOrdersAsync(user, CancellationToken.None).ConfigureAwait(false);
            foreach (var o in orders)
            {
                if (HyperliquidUserInfoClient.MarketTypeOf(o.Coin) != _marketType)
                    continue;
                // TryAdd leaves meta that is already cached unchanged, including a Filled total
                // gathered from fills.
                _orders.TryAdd(o.Oid, MetaFromOpenOrder(o, HyperliquidOrderIds.FromCloid(o.Cloid)));
            }

            // Returns null when the oid is not in the list, which happens when the order left the
            // book before the request.
            return orders.FirstOrDefault(o => o.Oid == oid);
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning and returns null, so the caller builds fallback
            // meta instead of failing the status report.
            _logger.LogWarning(ex, Tag + " frontendOpenOrders для oid={Oid} не загружен", oid);
            return null;
        }
        finally
        {
            _metaLock.Release();
        }
    }

    /// <summary>
    /// Exact names are matched first. After that, any status ending in "Canceled" or equal to
    /// "scheduledCancel" maps to Canceled, and any ending in "Rejected" or equal to "rejected" maps
    /// to Rejected. The lowercase "rejected" needs its own check because the suffix test is
    /// case-sensitive. Only "triggered" sets the triggered flag, and unrecognized statuses map to
    /// New.
    /// </summary>
    private static (OrderStatus Status, ExecutionType Type, bool Triggered) MapStatus(string status) => status switch
    {
        "open" => (OrderStatus.New, ExecutionType.New, false),
        "triggered" => (OrderStatus.New, ExecutionType.New, true),
        "filled" => (OrderStatus.Filled, ExecutionType.Trade, false),
        "canceled" => (OrderStatus.Canceled, ExecutionType.Canceled, false),
        _ when status.EndsWith("Canceled", StringComparison.Ordinal) || status == "scheduledCancel"
            => (OrderStatus.Canceled, ExecutionType.Canceled, false),
        _ when status.EndsWith("Rejected", StringComparison.Ordinal) || status == "rejected"
            => (OrderStatus.Rejected, ExecutionType.Rejected, false),
        _ => (OrderStatus.New, ExecutionType.New, false)
    };

    // --- userFills ---

    private void OnUserFills(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return;

            // Snapshot batches are skipped whole, so fills made before the connection are never
            // reported as new trades.
            if (HyperliquidJson.ReadBool(doc.RootElement, "isSnapshot"))
            {
                _logger.LogDebug(Tag + " userFills: снапшот пропущен");
                return;
            }
            if (!doc.RootElement.TryGetProperty("fills", out var fillsElement))
                return;

            foreach (var fill in HyperliquidUserInfoClient.ParseFills(fillsElement))
            {
                if (HyperliquidUserInfoClient.MarketTypeOf(fill.Coin) != _marketType)
                    continue;
                // Each trade id is published once until ReconnectAsync clears the set.
                if (!_seenFills.TryAdd(fill.Tid, 0))
                    continue;
                _ = EmitFillAsync(fill);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка обработки userFills: {Preview}",
                json.Length > 300 ? json[..300] + "…" : json);
        }
    }

    private async Task EmitFillAsync(HyperliquidFill fill)
    {
        try
        {
            var symbol = await _info.SymbolAsync(fill.Coin, CancellationToken.None).ConfigureAwait(false);
            if (symbol is null)
                return;

            // Meta can be absent, for example for an order already dropped from the cache. The
            // client order id then comes from the fill's cloid, and the cumulative quantity is
            // just this fill's size.
            _orders.TryGetValue(fill.Oid, out var meta);
            var clientOrderId = meta?.ClientOrderId ?? HyperliquidOrderIds.FromCloid(fill.Cloid);

            decimal cumQty = fill.Sz;
            if (meta is not null)
            {
                lock (meta)
                {
                    // Example: Filled 2 plus a fill of 3 gives cumQty 5.
                    meta.Filled += fill.Sz;
                    cumQty = meta.Filled;
                    // While FinalFilled is null, the lifted comparison with null is false, so the
                    // meta stays until a terminal status sets FinalFilled.
                    if (meta.Filled >= meta.FinalFilled)
                        _orders.TryRemove(fill.Oid, out _);
                }
            }

            // Every fill is reported as a PartiallyFilled trade; the Filled status comes only from
            // orderUpdates. The maker flag is the inverse of Crossed.
            var report = new HyperliquidExecutionReport(
                UserFillsChannel, fill.Time, symbol,
                clientOrderId, fill.Side,
                meta?.OrderType ?? OrderType.Limit,
                TimeInForce.GTC,
                meta?.OrigSz ?? 0m, fill.Px, meta?.StopPrice ?? 0m,
                ExecutionType.Trade, OrderStatus.PartiallyFilled,
                fill.Oid, fill.Sz, cumQty, fill.Px,
                fill.Fee, fill.FeeToken, fill.Time, fill.Tid,
                !fill.Crossed, true, false,
                fill.ClosedPnl, meta?.ReduceOnly ?? false, fill.Dir);

            _logger.LogInformation(Tag + " userFills: tid={Tid} oid={Oid} {Symbol} {Side} {Qty}@{Px} fee={Fee} {FeeToken} pnl={Pnl} {Dir} maker={Maker}",
                fill.Tid, fill.Oid, symbol, fill.Side, fill.Sz, fill.Px, fill.Fee, fill.FeeToken, fill.ClosedPnl, fill.Dir, !fill.Crossed);

            Publish(report);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка эмита филла tid={Tid}", fill.Tid);
        }
    }

    private void Publish(IExecutionReport report)
    {
        Subject<IExecutionReport>? subject;
        // The subject is read under the lock and OnNext is called outside it, so observer code
        // never runs while holding _sync. When there is no subject, the report is dropped.
        lock (_sync)
            subject = _orderSubject;
        subject?.OnNext(report);
    }

    // --- clearinghouseState / spotState ---

    private void OnClearinghouseState(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Messages without a nested clearinghouseState property are ignored.
            if (!doc.RootElement.TryGetProperty(ClearinghouseChannel, out var stateElement))
                return;

            var state = _info.ParseClearinghouseState(stateElement);
            // The time falls back to the current Unix milliseconds when the state carries no time.
            // Withdrawable, TotalMarginUsed and AccountValue take the slots that the spot handler
            // fills with available, held and total amounts.
            var update = new HyperliquidAccountUpdate(
                ClearinghouseChannel,
                state.Time > 0 ? state.Time : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                new IBalance[] { new HyperliquidBalance("USDC", state.Withdrawable, state.TotalMarginUsed, state.AccountValue) },
                state.Positions.ToList());
            PublishAccount(update);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка обработки clearinghouseState");
        }
    }

    private void OnSpotState(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The balances are read from the nested spotState property when it is present, and
            // from the root otherwise.
            var balancesElement = root.TryGetProperty(SpotStateChannel, out var payload) ? payload : root;
            var balances = HyperliquidUserInfoClient.ParseSpotBalances(balancesElement);

            var update = new HyperliquidAccountUpdate(
                SpotStateChannel,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                balances.Select(b => (IBalance)new HyperliquidBalance(b.Coin, b.Total - b.Hold, b.Hold, b.Total)).ToList(),
                Array.Empty<IPosition>());
            PublishAccount(update);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка обработки spotState");
        }
    }

    private void PublishAccount(IAccountPositionUpdate update)
    {
        Subject<IAccountPositionUpdate>? subject;
        lock (_sync)
            subject = _accountSubject;
        subject?.OnNext(update);
    }

    private async Task<string?> UserAsync()
    {
        var credentials = await _credentialStorage.Get("Hyperliquid").ConfigureAwait(false);
        // Returns the wallet address only for valid HyperliquidCredentials; any other stored
        // credential gives null.
        return credentials is HyperliquidCredentials { IsValid: true } hl ? hl.WalletAddress : null;
    }

    public void Dispose()
    {
        // Repeated calls return at once, after the first has closed the channels and completed the
        // subjects.
        if (_disposed)
            return;
        _disposed = true;

        lock (_sync)
        {
            _wsOrderSubscription?.Dispose();
            _wsOrderSubscription = null;
            _wsFillSubscription?.Dispose();
            _wsFillSubscription = null;
            _wsAccountSubscription?.Dispose();
            _wsAccountSubscription = null;

            // Subscribers receive OnCompleted. The subjects are then cleared, so Publish and
            // PublishAccount drop any message that arrives later.
            _orderSubject?.OnCompleted();
            _orderSubject?.Dispose();
            _orderSubject = null;
            _accountSubject?.OnCompleted();
            _accountSubject?.Dispose();
            _accountSubject = null;
        }

        _logger.LogInformation(Tag + " Disposed");
    }

    /// <summary>Метаданные выставленного ордера — для дополнения отчётов о статусах.</summary>
    public sealed record OrderMeta(
        string? ClientOrderId,
        OrderType OrderType,
        decimal StopPrice,
        bool ReduceOnly,
        bool IsPositionTpsl,
        decimal OrigSz)
    {
        /// <summary>Накопленный исполненный объём по филлам.</summary>
        public decimal Filled { get; set; }

        /// <summary>Исполненный объём по финальному статусу; null, пока ордер не завершён.</summary>
        public decimal? FinalFilled { get; set; }
    }

    /// <summary>
    /// Unknown means the order has no client order id; Regular means it has one without a
    /// recognized prefix.
    /// </summary>
    private enum ActiveOrderKindHint
    {
        Unknown,
        Regular,
        PendingStop,
        StopLoss,
        TakeProfit
    }

    /// <summary>
    /// Maps the prefix read from the client order id. The hasCloid flag separates orders that are
    /// simply plain (Regular) from orders that have no client order id at all (Unknown).
    /// </summary>
    private static ActiveOrderKindHint HintFromPrefix(string? prefix, bool hasCloid) => prefix switch
    {
        "PS" => ActiveOrderKindHint.PendingStop,
        "SL" => ActiveOrderKindHint.StopLoss,
        "TP" => ActiveOrderKindHint.TakeProfit,
        _ => hasCloid ? ActiveOrderKindHint.Regular : ActiveOrderKindHint.Unknown
    };
}
