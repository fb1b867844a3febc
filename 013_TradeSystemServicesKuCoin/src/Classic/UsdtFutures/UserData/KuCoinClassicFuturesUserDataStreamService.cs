/*
 * Turns KuCoin Classic futures order-change pushes into execution reports for subscribers. Every
 * observer shares one Subject. The first subscriber starts loading contract sizes and subscribes
 * the WebSocket client to the orders topic, and the last one to leave drops that topic
 * subscription but keeps the Subject for later. Each pushed message goes through OnOrderMessage
 * and MapOrder, which turns the string order id into a numeric one, converts contract sizes to
 * coin amounts and derives status and execution type before the report reaches the Subject.
 * Position, balance and list-status streams are empty, and ReconnectAsync only forces the socket
 * to reconnect.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.UserData;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.UserData
{
    /// <summary>
    /// UserDataStream Futures на Classic API: приватный топик /contractMarket/tradeOrders
    /// (subject orderChange: open/update/match/filled/canceled по всем символам аккаунта).
    /// Объёмы приходят в контрактах и переводятся в монеты множителем контракта.
    /// Топик подписывается при первом SubscribeExecutionReports и снимается с уходом последнего подписчика.
    /// </summary>
    public sealed class KuCoinClassicFuturesUserDataStreamService : IUserDataStreamService, IReconnectableUserDataStream, IDisposable
    {
        /// <summary>Топик изменений фьючерсных ордеров (KuCoin Classic API).</summary>
        public const string OrdersTopic = "/contractMarket/tradeOrders";

        private readonly KuCoinClassicPrivateWebSocketClient _wsClient;
        /// <summary>
        /// MapOrder uses this to turn the exchange's string orderId into the numeric OrderId of the
        /// report, and to look up a clientOid when an event carries none.
        /// </summary>
        private readonly KuCoinClassicOrderRegistry _registry;
        /// <summary>
        /// Per-symbol contract multipliers. Every size field from the topic is multiplied by one of
        /// these to get a coin amount.
        /// </summary>
        private readonly KuCoinContractSizeCache _contractSizes;
        private readonly ILogger<KuCoinClassicFuturesUserDataStreamService> _logger;

        /// <summary>
        /// Guards _orderSubject, _wsOrders and _orderSubscriberCount. Subscribe, unsubscribe,
        /// message handling and Dispose all take it.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Created by the first subscriber and kept after the count drops to zero, so later
        /// subscribers reuse it. Only Dispose nulls it.
        /// </summary>
        private Subject<IExecutionReport>? _orderSubject;
        /// <summary>
        /// Handle of the topic subscription. It is set by the first subscriber and cleared when the
        /// count reaches zero or on Dispose.
        /// </summary>
        private IDisposable? _wsOrders;
        private int _orderSubscriberCount;
        private bool _disposed;

        public string ExchangeId => "KuCoin";

        public MarketType MarketType => MarketType.Futures;

        public KuCoinClassicFuturesUserDataStreamService(
            KuCoinClassicPrivateWebSocketClient wsClient,
            KuCoinClassicOrderRegistry registry,
            KuCoinContractSizeCache contractSizes,
            ILogger<KuCoinClassicFuturesUserDataStreamService> logger)
        {
            _wsClient = wsClient;
            _registry = registry;
            _contractSizes = contractSizes;
            _logger = logger;
            _logger.LogInformation("[Service] [KuCoin] [Futures] [UserData] UserDataStreamService (Classic) инициализирован");
        }

        /// <summary>
        /// Every call returns a cold observable. The shared state changes only when someone
        /// subscribes to it, so several subscriptions to one returned observable each count as
        /// separate subscribers.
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
                    // The topic is subscribed only once across subscribers and never after
                    // Dispose.
                    if (_wsOrders == null && !_disposed)
                    {
                        // The load is not awaited, so the topic starts at once. Events that arrive
                        // before sizes are loaded get whatever multiplier GetOrDefault gives at
                        // that moment, and a failure of this task is not observed here.
                        _ = _contractSizes.EnsureLoadedAsync();
                        _wsOrders = _wsClient.Subscribe(OrdersTopic, OnOrderMessage);
                    }
                }

                // The observer is attached outside the lock. It only sees events pushed after this
                // point.
                var subscription = subject.Subscribe(observer);
                return () =>
                {
                    subscription.Dispose();
                    lock (_sync)
                    {
                        // The disposer that brings the count to zero removes the topic. Clamping
                        // to zero means the next subscriber's increment starts again from 1.
                        if (--_orderSubscriberCount <= 0)
                        {
                            _orderSubscriberCount = 0;
                            _wsOrders?.Dispose();
                            _wsOrders = null;
                        }
                    }
                };
            });

        /// <summary>
        /// The Classic futures service carries order events only. These streams complete at once
        /// with no items.
        /// </summary>
        public IObservable<IAccountPositionUpdate> SubscribeAccountPositions() =>
            Observable.Empty<IAccountPositionUpdate>();

        public IObservable<IBalanceUpdate> SubscribeBalanceUpdates() =>
            Observable.Empty<IBalanceUpdate>();

        public IObservable<IListStatusUpdate> SubscribeListStatus() =>
            Observable.Empty<IListStatusUpdate>();

        /// <summary>
        /// Only the socket is forced to reconnect. The topic subscription itself is not recreated
        /// here.
        /// </summary>
        public Task ReconnectAsync()
        {
            _wsClient.ForceReconnect();
            return Task.CompletedTask;
        }

        private void OnOrderMessage(string json)
        {
            try
            {
                Subject<IExecutionReport>? subject;
                // The Subject is read as a snapshot under the lock, and the parsing below runs
                // outside it.
                lock (_sync)
                {
                    subject = _orderSubject;
                }

                // A null Subject means nobody has subscribed yet or Dispose has already run, so
                // the message is dropped unparsed.
                if (subject == null)
                {
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                // Only messages whose data property is a JSON object are mapped. Any other frame
                // is ignored silently.
                if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                var report = MapOrder(data);
                if (report == null)
                {
                    return;
                }

                _logger.LogInformation(
                    "[Service] [KuCoin] [Futures] [UserData] Эмит {Raw}: OrderId={OrderId}, {Symbol} {Side} Status={Status} Exec={Exec} Qty={Qty} Cum={Cum} Px={Px} TradeId={TradeId} Client={Client}",
                    report.RawEvent, report.OrderId, report.Symbol, report.Side, report.OrderStatus,
                    report.ExecutionType, report.LastExecutedQuantity, report.CumulativeFilledQuantity,
                    report.LastExecutedPrice, report.TradeId, report.ClientOrderId);
                // OnNext is called outside the lock, so slow observer code does not block
                // subscribe, unsubscribe or Dispose.
                subject.OnNext(report);
            }
            catch (Exception ex)
            {
                // Parse errors, mapping errors and exceptions thrown by observers are all logged
                // with at most 300 characters of the message and then swallowed. A bad message
                // therefore never escapes into the socket callback.
                _logger.LogError(ex, "[Service] [KuCoin] [Futures] [UserData] Ошибка обработки tradeOrders: {Preview}",
                    json.Length <= 300 ? json : json.Substring(0, 300) + "...");
            }
        }

        // Разбор события фьючерсного ордера (orderChange); размеры — в контрактах.
        private KuCoinExecutionReport? MapOrder(JsonElement d)
        {
            var symbol = KuCoinJson.ReadString(d, "symbol");
            var type = KuCoinJson.ReadString(d, "type");
            var orderId = KuCoinJson.ReadString(d, "orderId");
            // Events without a symbol, a type or an orderId give no report.
            if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(type) || string.IsNullOrEmpty(orderId))
            {
                return null;
            }

            var clientOid = KuCoinJson.ReadString(d, "clientOid") ?? string.Empty;
            // Every event is registered, including those with an empty clientOid. An event without
            // one then takes the clientOid already stored for the same order number, or an empty
            // string.
            var orderNumber = _registry.Register(orderId, clientOid);
            if (clientOid.Length == 0)
            {
                clientOid = _registry.ClientOidOf(orderNumber) ?? string.Empty;
            }

            // Example: with a multiplier of 0.001, a size of 10 contracts becomes 0.01 coins. The
            // same factor applies to filledSize, remainSize and matchSize.
            var multiplier = _contractSizes.GetOrDefault(symbol);
            var side = string.Equals(KuCoinJson.ReadString(d, "side"), "sell", StringComparison.OrdinalIgnoreCase)
                ? OrderSide.Sell : OrderSide.Buy;
            var isMarket = string.Equals(KuCoinJson.ReadString(d, "orderType"), "market", StringComparison.OrdinalIgnoreCase);
            var size = KuCoinJson.ReadDecimalOrDefault(d, "size") * multiplier;
            var filledSize = KuCoinJson.ReadDecimalOrDefault(d, "filledSize") * multiplier;
            var remainSize = KuCoinJson.ReadDecimalOrDefault(d, "remainSize") * multiplier;
            // Price is not scaled: only quantities are in contracts.
            var price = KuCoinJson.ReadDecimalOrDefault(d, "price");
            // A missing ts falls back to the local time of receipt. A missing orderTime gives 0.
            var ts = KuCoinJson.ReadUnixMs(d, "ts", out var tsMs) ? tsMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var createTime = KuCoinJson.ReadUnixMs(d, "orderTime", out var ctMs) ? ctMs : 0L;

            OrderStatus status;
            ExecutionType execType;
            decimal lastQty = 0m;
            decimal lastPx = 0m;
            // -1 marks "no trade" on every event except match.
            long tradeId = -1L;
            var isMatch = false;
            var isMaker = false;
            switch (type)
            {
                // A match is the only event that reports a fill quantity and price, so only it
                // sets isMatch and ExecutionType.Trade.
                case "match":
                    lastQty = KuCoinJson.ReadDecimalOrDefault(d, "matchSize") * multiplier;
                    lastPx = KuCoinJson.ReadDecimalOrDefault(d, "matchPrice");
                    tradeId = KuCoinClassicIds.ToLong(KuCoinJson.ReadString(d, "tradeId"));
                    isMaker = string.Equals(KuCoinJson.ReadString(d, "liquidity"), "maker", StringComparison.OrdinalIgnoreCase);
                    // Example: filledSize 5, remainSize 0 gives Filled. filledSize 3, remainSize 2
                    // gives PartiallyFilled.
                    status = remainSize <= 0m && filledSize > 0m ? OrderStatus.Filled : OrderStatus.PartiallyFilled;
                    execType = ExecutionType.Trade;
                    isMatch = true;
                    break;
                case "open":
                    status = filledSize > 0m ? OrderStatus.PartiallyFilled : OrderStatus.New;
                    execType = ExecutionType.New;
                    break;
                case "update":
                    status = filledSize > 0m ? OrderStatus.PartiallyFilled : OrderStatus.New;
                    execType = ExecutionType.Amendment;
                    break;
                // ExecutionType is New, not Trade, because the quantity was already reported by
                // the preceding match event. LastExecutedQuantity stays 0, so it is not counted
                // twice.
                case "filled":
                    status = OrderStatus.Filled;
                    execType = ExecutionType.New;
                    break;
                // A cancel that arrives after a full fill counts as Filled. Example: filledSize 5,
                // remainSize 0 and canceledSize 0 gives Filled. Any canceledSize above 0 gives
                // Canceled.
                case "canceled":
                    status = filledSize > 0m && remainSize <= 0m
                             && KuCoinJson.ReadDecimalOrDefault(d, "canceledSize") <= 0m
                        ? OrderStatus.Filled
                        : OrderStatus.Canceled;
                    execType = status == OrderStatus.Canceled ? ExecutionType.Canceled : ExecutionType.New;
                    break;
                // Any other event type gives no report, so it is never pushed.
                default:
                    return null;
            }

            // When size is 0 or missing, the filled quantity stands in for the original quantity.
            var orderQty = size > 0 ? size : filledSize;
            // Event time and transaction time both use ts. Time in force is always GTC, commission
            // and quote quantity are zero, and the raw event is "type/status", with "-" when
            // status is missing.
            return new KuCoinExecutionReport(
                "orderChange", ts, ts, createTime, symbol, clientOid,
                side, isMarket ? OrderType.Market : OrderType.Limit, TimeInForce.GTC,
                orderQty, price, status, execType, orderNumber, filledSize, lastQty, lastPx,
                0m, 0m, null, isMaker, tradeId, null,
                rawEvent: type + "/" + (KuCoinJson.ReadString(d, "status") ?? "-"), stopPrice: 0m, isMatch: isMatch);
        }

        /// <summary>
        /// After Dispose, observers receive OnCompleted. Later messages are dropped because the
        /// Subject is null.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            lock (_sync)
            {
                _wsOrders?.Dispose();
                _wsOrders = null;
                _orderSubject?.OnCompleted();
                _orderSubject?.Dispose();
                _orderSubject = null;
            }
        }
    }
}
