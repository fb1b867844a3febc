/*
 * Turns KuCoin private WebSocket pushes into reactive streams. Order and stop-order messages
 * become execution reports on one shared subject, and trade-related balance changes become account
 * position updates on a second subject. Each subject is created lazily and shared by every
 * observer, while reference counts kept under one lock decide when the WS topics are subscribed
 * (first observer) and released (last observer leaves). Handlers take a snapshot of the subject
 * under the lock, parse the "data" object and emit outside the lock. Errors are logged and
 * swallowed so one bad message does not end the feed, and the registry maps exchange order ids to
 * order numbers and stored client ids.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.UserData;

namespace TradeSystem.Services.KuCoin.Classic.Spot.UserData
{
    /// <summary>
    /// UserDataStream Spot на Classic API. Читает приватные топики KuCoin:
    /// - /spotMarket/tradeOrdersV2 — входы/обновления ордеров (open/update/match/filled/canceled);
    /// - /spotMarket/advancedOrders — lifecycle стоп-ордеров;
    /// - /account/balance — изменения балансов (эмитятся только торговые проводки).
    /// Топики ордеров подписываются при первом SubscribeExecutionReports, топик балансов —
    /// при первом SubscribeAccountPositions; при уходе последнего подписчика ws-подписки снимаются.
    /// </summary>
    public sealed class KuCoinClassicSpotUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
    {
        /// <summary>Топик торговых событий спотовых ордеров (KuCoin Classic API: tradeOrdersV2).</summary>
        public const string OrdersTopic = "/spotMarket/tradeOrdersV2";

        /// <summary>Топик lifecycle стоп-ордеров (KuCoin Classic API: advancedOrders).</summary>
        public const string StopOrdersTopic = "/spotMarket/advancedOrders";

        /// <summary>Топик изменений балансов (подтверждение торговых проводок).</summary>
        public const string BalanceTopic = "/account/balance";

        private readonly KuCoinClassicPrivateWebSocketClient _wsClient;
        /// <summary>
        /// Shared by the order and stop-order handlers; every event is registered, so the same
        /// exchange order id keeps resolving to the same order number and stored client id.
        /// </summary>
        private readonly KuCoinClassicOrderRegistry _registry;
        private readonly ILogger<KuCoinClassicSpotUserDataStreamService> _logger;

        // Общая синхронизация: subject-и, ws-дескрипторы и рефкаунты. Lock недолгий
        // (только обмен ссылками и (de)subscribe).
        private readonly object _sync = new();

        /// <summary>
        /// One subject carries both tradeOrdersV2 and advancedOrders reports. It is kept after the
        /// last observer leaves (only the WS handles are dropped), so EmitSyntheticReport still has
        /// a target until Dispose nulls it.
        /// </summary>
        private Subject<IExecutionReport>? _orderSubject;
        private IDisposable? _wsOrders;
        private IDisposable? _wsStops;
        /// <summary>
        /// Live observers of the order stream; the two order topics stay subscribed while this is
        /// above zero.
        /// </summary>
        private int _orderSubscriberCount;

        private Subject<IAccountPositionUpdate>? _accountSubject;
        private IDisposable? _wsBalance;
        private int _accountSubscriberCount;

        /// <summary>
        /// Set once by Dispose; the order path checks it so order topics are not reopened after
        /// disposal.
        /// </summary>
        private bool _disposed;

        /// <inheritdoc />
        public string ExchangeId => "KuCoin";

        /// <inheritdoc />
        public MarketType MarketType => MarketType.Spot;

        public KuCoinClassicSpotUserDataStreamService(
            KuCoinClassicPrivateWebSocketClient wsClient,
            KuCoinClassicOrderRegistry registry,
            ILogger<KuCoinClassicSpotUserDataStreamService> logger)
        {
            _wsClient = wsClient;
            _registry = registry;
            _logger = logger;

            _logger.LogInformation("[Service] [KuCoin] [Spot] [UserData] UserDataStreamService (Classic) инициализирован");
        }

        /// <inheritdoc />
        public IObservable<IExecutionReport> SubscribeExecutionReports() =>
            Observable.Create<IExecutionReport>(observer =>
            {
                Subject<IExecutionReport> subject;
                lock (_sync)
                {
                    // Every observer shares this subject, so each message is parsed once and
                    // fanned out to all of them.
                    _orderSubject ??= new Subject<IExecutionReport>();
                    subject = _orderSubject;
                    _orderSubscriberCount++;

                    // Подписка на топики ордеров и стоп-ордеров — при первом подписчике.
                    if (_wsOrders == null && !_disposed)
                    {
                        // Both topics are opened together and keyed off _wsOrders alone, and the
                        // disposer below releases them together, so they are never held
                        // separately.
                        _wsOrders = _wsClient.Subscribe(OrdersTopic, OnOrderMessage);
                        _wsStops = _wsClient.Subscribe(StopOrdersTopic, OnStopOrderMessage);
                    }
                }

                // Attached outside the lock; a Subject does not replay, so a message pushed
                // between the WS subscribe above and this line is not seen by this observer.
                var subscription = subject.Subscribe(observer);
                // The observer is detached before the count drops. Example: two observers give a
                // count of 2; the first disposal leaves 1 and the topics stay; the second gives 0,
                // both handles are disposed and nulled, and the next subscriber opens them again.
                return () =>
                {
                    subscription.Dispose();

                    // Последний подписчик ушел — снимаем ws-подписки.
                    lock (_sync)
                    {
                        if (--_orderSubscriberCount <= 0)
                        {
                            // Clamped at zero so the next first subscriber starts the count at 1
                            // and triggers a fresh WS subscribe.
                            _orderSubscriberCount = 0;
                            _wsOrders?.Dispose();
                            _wsOrders = null;
                            _wsStops?.Dispose();
                            _wsStops = null;
                        }
                    }
                };
            });

        /// <inheritdoc />
        public IObservable<IAccountPositionUpdate> SubscribeAccountPositions() =>
            Observable.Create<IAccountPositionUpdate>(observer =>
            {
                Subject<IAccountPositionUpdate> subject;
                lock (_sync)
                {
                    _accountSubject ??= new Subject<IAccountPositionUpdate>();
                    subject = _accountSubject;
                    _accountSubscriberCount++;

                    // Подписка на /account/balance — при первом подписчике.
                    if (_wsBalance == null)
                    {
                        // Same first-subscriber pattern as the order stream, with a single topic
                        // and its own counter.
                        _wsBalance = _wsClient.Subscribe(BalanceTopic, OnBalanceMessage);
                    }
                }

                var subscription = subject.Subscribe(observer);
                return () =>
                {
                    subscription.Dispose();

                    // Рефкаунт как в потоке ордеров.
                    lock (_sync)
                    {
                        if (--_accountSubscriberCount <= 0)
                        {
                            _accountSubscriberCount = 0;
                            _wsBalance?.Dispose();
                            _wsBalance = null;
                        }
                    }
                };
            });

        /// <inheritdoc />
        public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() =>
            Observable.Empty<IBalanceUpdate>();

        /// <inheritdoc />
        public IObservable<IListStatusUpdate> SubscribeListStatus() =>
            Observable.Empty<IListStatusUpdate>();

        // Принудительный реконнект приватного WS-клиента.
        /// <inheritdoc />
        public Task ReconnectAsync()
        {
            // Returns a completed task at once; it does not wait for the client to finish
            // reconnecting.
            _wsClient.ForceReconnect();
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public void EmitSyntheticReport(IExecutionReport report)
        {
            // Injects a report built elsewhere into the same stream as live reports. It does
            // nothing if SubscribeExecutionReports was never called or after Dispose, and OnNext
            // runs outside the lock so observer code never runs while _sync is held.
            Subject<IExecutionReport>? subject;
            lock (_sync)
            {
                subject = _orderSubject;
            }

            subject?.OnNext(report);
        }

        private void OnOrderMessage(string json)
        {
            try
            {
                Subject<IExecutionReport>? subject;
                lock (_sync)
                {
                    subject = _orderSubject;
                }
                // With no subject the message is dropped before any parsing.
                if (subject == null)
                {
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                // Only an envelope whose "data" is a JSON object is handled; other shapes are
                // ignored silently.
                if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                // MapOrder returns null for "received", for unknown types and for events missing
                // symbol, type or orderId.
                var report = MapOrder(data);
                if (report == null)
                {
                    return;
                }

                _logger.LogInformation(
                    "[Service] [KuCoin] [Spot] [UserData] Эмит {Raw}: OrderId={OrderId}, {Symbol} {Side} Status={Status} Exec={Exec} Qty={Qty} Cum={Cum} Px={Px} TradeId={TradeId} Client={Client}",
                    report.RawEvent, report.OrderId, report.Symbol, report.Side, report.OrderStatus,
                    report.ExecutionType, report.LastExecutedQuantity, report.CumulativeFilledQuantity,
                    report.LastExecutedPrice, report.TradeId, report.ClientOrderId);
                subject.OnNext(report);
            }
            catch (Exception ex)
            {
                // Covers parse errors and exceptions thrown by observers inside OnNext; only a
                // preview of the payload is logged and the callback returns normally.
                _logger.LogError(ex, "[Service] [KuCoin] [Spot] [UserData] Ошибка обработки tradeOrdersV2: {Preview}", Preview(json));
            }
        }

        // Разбор входа/обновления спотового ордера (событие tradeOrdersV2).
        private KuCoinExecutionReport? MapOrder(JsonElement d)
        {
            var symbol = KuCoinJson.ReadString(d, "symbol");
            var type = KuCoinJson.ReadString(d, "type");
            var orderId = KuCoinJson.ReadString(d, "orderId");
            // All three fields are needed: symbol and orderId identify the order, type selects the
            // branch below.
            if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(type) || string.IsNullOrEmpty(orderId))
            {
                return null;
            }

            // received — подтверждение приема запроса, не эмитим.
            if (string.Equals(type, "received", StringComparison.Ordinal))
            {
                return null;
            }

            var clientOid = KuCoinJson.ReadString(d, "clientOid") ?? string.Empty;
            // An empty string is passed when the event has no clientOid, and the order number is
            // still obtained.
            var orderNumber = _registry.Register(orderId, clientOid);
            // Без clientOid в событии берем сохраненный в реестре.
            if (clientOid.Length == 0)
            {
                // Falls back to the client id already held by the registry for this order, or
                // empty if it has none.
                clientOid = _registry.ClientOidOf(orderNumber) ?? string.Empty;
            }

            // Any side other than "sell" in any case, including a missing field, becomes Buy.
            var side = string.Equals(KuCoinJson.ReadString(d, "side"), "sell", StringComparison.OrdinalIgnoreCase)
                ? OrderSide.Sell : OrderSide.Buy;
            var isMarket = string.Equals(KuCoinJson.ReadString(d, "orderType"), "market", StringComparison.OrdinalIgnoreCase);
            var size = KuCoinJson.ReadDecimalOrDefault(d, "size");              // исходная цель лимита (отсутствует у рыночных)
            var originSize = KuCoinJson.ReadDecimalOrDefault(d, "originSize");  // исходная цель рыночного ордера
            var filledSize = KuCoinJson.ReadDecimalOrDefault(d, "filledSize");  // накопленный объем в базовой валюте
            var remainSize = KuCoinJson.ReadDecimalOrDefault(d, "remainSize");  // остаток
            var lastPrice = KuCoinJson.ReadDecimalOrDefault(d, "price");
            // Example: a limit with size 2 gives 2; a market order with size 0 and originSize 5
            // gives 5; if both are 0 and filledSize is 1.5, the quantity is 1.5.
            var orderQty = size > 0 ? size : (originSize > 0 ? originSize : filledSize);
            // A missing "ts" falls back to the current UTC time in milliseconds; a missing
            // "orderTime" becomes 0.
            var ts = KuCoinJson.ReadUnixMs(d, "ts", out var tsMs) ? tsMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var createTime = KuCoinJson.ReadUnixMs(d, "orderTime", out var ctMs) ? ctMs : 0L;

            OrderStatus status;
            ExecutionType execType;
            decimal lastQty = 0m;
            decimal lastPx = 0m;
            // Stays -1 for every type except match, which is the only branch that reads a trade
            // id.
            long tradeId = -1L;
            var isMatch = false;
            var isMaker = false;

            switch (type)
            {
                case "match":
                    lastQty = KuCoinJson.ReadDecimalOrDefault(d, "matchSize");
                    lastPx = KuCoinJson.ReadDecimalOrDefault(d, "matchPrice");
                    tradeId = KuCoinClassicIds.ToLong(KuCoinJson.ReadString(d, "tradeId"));
                    isMaker = string.Equals(KuCoinJson.ReadString(d, "liquidity"), "maker", StringComparison.OrdinalIgnoreCase);
                    // Example: filledSize 1 and remainSize 0 give Filled; filledSize 1 and
                    // remainSize 0.5 give PartiallyFilled.
                    status = remainSize <= 0m && filledSize > 0m ? OrderStatus.Filled : OrderStatus.PartiallyFilled;
                    execType = ExecutionType.Trade;
                    isMatch = true;
                    break;

                case "open":
                    // An open event that already has a filled amount is reported as
                    // PartiallyFilled, not New.
                    status = filledSize > 0m ? OrderStatus.PartiallyFilled : OrderStatus.New;
                    execType = ExecutionType.New;
                    break;

                case "update":
                    status = filledSize > 0m ? OrderStatus.PartiallyFilled : OrderStatus.New;
                    execType = ExecutionType.Amendment;
                    break;

                case "filled":
                    status = OrderStatus.Filled;
                    // A filled event carries no last quantity or price (both stay 0), so executed
                    // amounts reach consumers only through match reports with ExecutionType.Trade.
                    execType = ExecutionType.New;
                    break;

                case "canceled":
                    // Исполнено, остатка нет и ничего не отменено — фактически FILLED;
                    // иначе — CANCELED.
                    status = filledSize > 0m && remainSize <= 0m
                             && KuCoinJson.ReadDecimalOrDefault(d, "canceledSize") <= 0m
                        ? OrderStatus.Filled
                        : OrderStatus.Canceled;
                    // Example: filledSize 3, remainSize 0 and canceledSize 0 give Filled with
                    // ExecutionType.New, as for "filled"; with canceledSize 1 it is
                    // Canceled/Canceled.
                    execType = status == OrderStatus.Canceled ? ExecutionType.Canceled : ExecutionType.New;
                    break;

                default:
                    // Types other than the five above produce no report.
                    return null;
            }

            // Time in force is always GTC and the order type only Market or Limit. rawEvent joins
            // type and status, with "-" when status is missing, for example "match/" followed by
            // the event's status.
            return new KuCoinExecutionReport(
                "tradeOrdersV2", ts, ts, createTime, symbol, clientOid,
                side, isMarket ? OrderType.Market : OrderType.Limit, TimeInForce.GTC,
                orderQty, lastPrice, status, execType, orderNumber, filledSize, lastQty, lastPx,
                0m, 0m, null, isMaker, tradeId, null,
                rawEvent: type + "/" + (KuCoinJson.ReadString(d, "status") ?? "-"), stopPrice: 0m, isMatch: isMatch);
        }

        // Разбор события стоп-ордера (advancedOrders): open → NEW, прочие типы → CANCELED.
        private void OnStopOrderMessage(string json)
        {
            try
            {
                Subject<IExecutionReport>? subject;
                lock (_sync)
                {
                    subject = _orderSubject;
                }
                if (subject == null)
                {
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                var symbol = KuCoinJson.ReadString(d, "symbol");
                var orderId = KuCoinJson.ReadString(d, "orderId");
                var type = KuCoinJson.ReadString(d, "type") ?? string.Empty;
                // Type is not required here: an event with an empty type passes this check and,
                // not being "open", becomes Canceled.
                if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(orderId))
                {
                    return;
                }

                // Unlike MapOrder, the client id is always taken from the registry after Register,
                // so the stored value is used even when the event carries its own.
                var orderNumber = _registry.Register(orderId, KuCoinJson.ReadString(d, "clientOid"));
                var clientOid = _registry.ClientOidOf(orderNumber) ?? string.Empty;
                // Compared case-insensitively here, while MapOrder matches its types with ordinal,
                // case-sensitive comparison.
                var isOpen = string.Equals(type, "open", StringComparison.OrdinalIgnoreCase);
                var orderPrice = KuCoinJson.ReadDecimalOrDefault(d, "orderPrice");
                var ts = KuCoinJson.ReadUnixMs(d, "ts", out var tsMs) ? tsMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // A positive orderPrice makes it StopLossLimit, otherwise StopLoss. Filled and
                // last amounts are always 0 and the trade id is -1, because this topic reports
                // only lifecycle, not executions.
                var report = new KuCoinExecutionReport(
                    "advancedOrders", ts, ts,
                    KuCoinJson.ReadUnixMs(d, "createdAt", out var ctMs) ? ctMs : 0L,
                    symbol, clientOid,
                    string.Equals(KuCoinJson.ReadString(d, "side"), "sell", StringComparison.OrdinalIgnoreCase) ? OrderSide.Sell : OrderSide.Buy,
                    orderPrice > 0m ? OrderType.StopLossLimit : OrderType.StopLoss,
                    TimeInForce.GTC,
                    KuCoinJson.ReadDecimalOrDefault(d, "size"), orderPrice,
                    isOpen ? OrderStatus.New : OrderStatus.Canceled,
                    isOpen ? ExecutionType.New : ExecutionType.Canceled,
                    orderNumber, 0m, 0m, 0m, 0m, 0m,
                    null, false, -1L, null,
                    rawEvent: "stop/" + type,
                    stopPrice: KuCoinJson.ReadDecimalOrDefault(d, "stopPrice"));

                _logger.LogInformation(
                    "[Service] [KuCoin] [Spot] [UserData] Эмит стоп {Raw}: OrderId={OrderId} ({Raw2}), {Symbol} trigger={Trigger} Status={Status} Client={Client}",
                    report.RawEvent, orderNumber, orderId, symbol, report.StopPrice, report.OrderStatus, clientOid);
                subject.OnNext(report);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [KuCoin] [Spot] [UserData] Ошибка обработки advancedOrders: {Preview}", Preview(json));
            }
        }

        // Разбор изменения баланса (/account/balance). Эмитим только торговые relation-события
        // (relationEvent начинается с "trade"); прочие изменения баланса пропускаем.
        private void OnBalanceMessage(string json)
        {
            try
            {
                Subject<IAccountPositionUpdate>? subject;
                lock (_sync)
                {
                    subject = _accountSubject;
                }
                if (subject == null)
                {
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                var relationEvent = KuCoinJson.ReadString(d, "relationEvent") ?? string.Empty;
                // Any relationEvent beginning with "trade" in any case passes; a missing field
                // becomes empty and is dropped.
                if (!relationEvent.StartsWith("trade", StringComparison.OrdinalIgnoreCase))
                {
                    return; // неторговое изменение баланса
                }

                var asset = KuCoinJson.ReadString(d, "currency");
                if (string.IsNullOrEmpty(asset))
                {
                    return;
                }

                var free = KuCoinJson.ReadDecimalOrDefault(d, "available");
                var locked = KuCoinJson.ReadDecimalOrDefault(d, "hold");
                // Example: available 10 and hold 2.5 with no readable "total" give a total of
                // 12.5.
                var total = KuCoinJson.ReadDecimal(d, "total", out var totalValue) ? totalValue : free + locked;
                // Balance events use "time", not "ts"; a missing value falls back to the current
                // UTC time.
                var ts = KuCoinJson.ReadUnixMs(d, "time", out var tsMs) ? tsMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Абсолютный баланс: available — FreeQuantity, hold — LockedQuantity, total —
                // из события либо free+locked.
                var update = new KuCoinAccountPositionUpdate("balance", ts, new IBalance[]
                {
                    new KuCoinBalance(asset, free, locked, total)
                });

                _logger.LogInformation(
                    "[Service] [KuCoin] [Spot] [UserData] Эмит AccountUpdate ({Relation}): {Asset} free={Free} locked={Locked} total={Total}",
                    relationEvent, asset, free, locked, total);
                // Each update carries exactly one balance, so observers receive one asset per
                // message.
                subject.OnNext(update);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [KuCoin] [Spot] [UserData] Ошибка обработки balance: {Preview}", Preview(json));
            }
        }

        /// <summary>
        /// Example: a 1000-character message is logged as its first 300 characters followed by
        /// "...".
        /// </summary>
        private static string Preview(string json) =>
            json.Length <= 300 ? json : json.Substring(0, 300) + "...";

        /// <inheritdoc />
        public void Dispose()
        {
            // _disposed is read and set outside the lock, so this guard covers repeated calls in
            // sequence.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // WS-дескрипторы и subject-и освобождаются под lock.
            lock (_sync)
            {
                // Handles are released regardless of the reference counts, which are left as they
                // are.
                _wsOrders?.Dispose();
                _wsOrders = null;
                _wsStops?.Dispose();
                _wsStops = null;
                _wsBalance?.Dispose();
                _wsBalance = null;

                // OnCompleted ends current observers' streams; the subjects are then nulled so
                // later WS callbacks and EmitSyntheticReport find no subject and drop their
                // messages.
                _orderSubject?.OnCompleted();
                _orderSubject?.Dispose();
                _orderSubject = null;

                _accountSubject?.OnCompleted();
                _accountSubject?.Dispose();
                _accountSubject = null;
            }
        }
    }
}
