/*
 * Places, cancels and reprices Gate.io spot orders through an authenticated HTTP client. Regular
 * orders use the orders path and conditional trigger orders use the price-orders path. Execute
 * validates the intent, loads credentials and sends stop-loss and take-profit types to the
 * conditional branch; all other types go to the regular branch. A shared registry is written when
 * a conditional order is posted, read by Cancel and Modify to pick the path for an id, and cleared
 * on cancel. Modify amends regular orders in place but moves conditional ones by read, cancel and
 * repost, reposting the old body if the new post fails.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.Spot.Trading;

/// <summary>
/// Gate.io Spot — обычные (v4 <c>/spot/orders</c>) + условные (<c>/spot/price_orders</c>).
/// </summary>
public sealed class GateIoSpotOrderExecutionService : IOrderExecutionService
{
    private const string OrdersPath = "/spot/orders";
    private const string PriceOrdersPath = "/spot/price_orders";
    /// <summary>
    /// Only used as an argument to error keys. ExchangeId below is what the credential storage is
    /// queried with.
    /// </summary>
    private const string ExchangeLabel = "Gate";

    // Истечение условного ордера: 30 дней в секундах.
    private const long ConditionalExpirationSeconds = 2592000; // 30 * 86400 s

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Maps (market, symbol, id) to a conditional order kind. Here it is set after a successful
    /// conditional post or restore and removed on cancel. Cancel and Modify consult it to tell
    /// conditional ids from regular ones.
    /// </summary>
    private readonly GateIoConditionalOrderRegistry _registry;
    private readonly ILogger<GateIoSpotOrderExecutionService> _logger;

    /// <summary>
    /// Also the key passed to the credential storage in Execute, Cancel and Modify.
    /// </summary>
    public string ExchangeId => "GateIo";

    public MarketType MarketType => MarketType.Spot;

    // Per-orderId in-flight-guard для Modify.
    private readonly ConcurrentDictionary<long, byte> _modifyInFlight = new();

    public GateIoSpotOrderExecutionService(
        GateIoAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        GateIoConditionalOrderRegistry registry,
        ILogger<GateIoSpotOrderExecutionService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _registry = registry;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so an intent with no symbol and zero
    /// quantity reports only SymbolMissing. Market orders need no price. Conditional types need a
    /// positive trigger, taken from StopPrice with Price as fallback. For example, a StopLoss with
    /// StopPrice null and Price 0 fails with TriggerPriceZero.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
            return (false, "Trading.Error.SymbolMissing");

        if (!IsSupportedOrderType(intent.Type))
            return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported", intent.Type, "Gate Spot"));

        if (intent.Quantity.Value <= 0)
            return (false, "Trading.Error.VolumeZero");

        if (IsLimitLike(intent.Type) && intent.Price.Value <= 0)
            return (false, "Trading.Error.PriceZero");

        if (IsConditionalOrderType(intent.Type) &&
            (intent.StopPrice ?? intent.Price.Value) <= 0)
            return (false, "Trading.Error.TriggerPriceZero");

        return (true, null);
    }

    /// <summary>
    /// Any OrderType outside this list is rejected by Validate before credentials are loaded or a
    /// request is built.
    /// </summary>
    private static bool IsSupportedOrderType(OrderType type) => type is
        OrderType.Limit or
        OrderType.Market or
        OrderType.StopLossLimit or
        OrderType.StopLoss or
        OrderType.TakeProfitLimit or
        OrderType.TakeProfit or
        OrderType.LimitMaker;

    /// <summary>
    /// Membership here decides both the endpoint in Execute and the trigger check in Validate.
    /// </summary>
    private static bool IsConditionalOrderType(OrderType type) => type is
        OrderType.StopLossLimit or
        OrderType.StopLoss or
        OrderType.TakeProfitLimit or
        OrderType.TakeProfit;

    /// <summary>
    /// Types that must carry a positive Price. For the two conditional limit types, that Price
    /// becomes the put price while StopPrice is the trigger.
    /// </summary>
    private static bool IsLimitLike(OrderType type) => type is
        OrderType.Limit or
        OrderType.StopLossLimit or
        OrderType.TakeProfitLimit or
        OrderType.LimitMaker;

    /// <summary>
    /// Every outcome comes back as a result object. Validation errors, missing credentials,
    /// exchange rejections and any other exception raised while placing the order, including a
    /// cancelled token, all become Failed results instead of propagating. The credential lookup is
    /// the only awaited call outside the try block.
    /// </summary>
    public async Task<OrderExecutionResult> Execute(
        OrderIntent intent,
        CancellationToken cancellationToken = default)
    {
        var symbol = intent.Instrument.Symbol.Value;

        _logger.LogInformation(
            "[Service] [GateIo] [Spot] [Trading] Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} " +
            "Stop={Stop} Source={Source} Quote={Quote}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value,
            intent.StopPrice, intent.Source, intent.IntendedQuoteAmount);

        var (isValid, errorMessage) = Validate(intent);
        if (!isValid)
            return OrderExecutionResult.Failed(errorMessage ?? "Trading.Error.Unknown");

        // This service keeps no credentials of its own; storage is queried on every call.
        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            // LimitMaker is not conditional here; it goes out as a regular limit
            // order and ConvertTimeInForce forces it to post-only.
            return IsConditionalOrderType(intent.Type)
                ? await ExecuteConditional(intent, symbol, credentials, cancellationToken)
                : await ExecuteRegular(intent, symbol, credentials, cancellationToken);
        }
        catch (GateIoApiException ex)
        {
            _logger.LogWarning(
                "[Service] [GateIo] [Spot] [Trading] Ордер отклонён биржей: {Label} {Message}",
                ex.ErrorCode, ex.Message);
            // Exchange rejections keep the HTTP status in the result. The generic branch below
            // carries only a message key.
            return OrderExecutionResult.Failed(
                GateIoTradingErrors.ToMessage(ex, "Trading.Error.PlaceFailed", ExchangeLabel),
                ex.HttpStatus, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Spot] [Trading] Ошибка выставления ордера");
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", ex.Message));
        }
    }

    /// <summary>
    /// Обычный ордер: market (ioc) или limit. Клиентский id передаётся в <c>text</c>.
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteRegular(
        OrderIntent intent, string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Market orders are sent with ioc, carry no price, and for buys are sized in quote
        // currency using the best ask as reference.
        var isMarket = intent.Type == OrderType.Market;
        // Generated before the request and sent in the text field. ParseOrderResult falls back to
        // it when the response text yields no client id.
        var clientOrderId = GateIoOrderText.NewClientOrderId(intent.Type, intent.Source);

        // Рыночная покупка — сумма в quote; без суммы и без референсной цены → QuoteAmountRequired.
        var (amount, amountError) = ResolveAmount(intent, isMarket, intent.BestAskPrice);
        // For example, a market buy with no IntendedQuoteAmount and no positive best ask fails
        // here without any HTTP call.
        if (amountError is not null)
            return OrderExecutionResult.Failed(amountError);

        // For market orders, time_in_force is always ioc, whatever TimeInForce the intent carries.
        var body = new Dictionary<string, object?>
        {
            ["currency_pair"] = symbol,
            ["side"] = ConvertSide(intent.Side),
            ["type"] = isMarket ? "market" : "limit",
            ["account"] = "spot",
            ["amount"] = amount,
            ["text"] = GateIoOrderText.ToText(clientOrderId),
            ["time_in_force"] = isMarket ? "ioc" : ConvertTimeInForce(intent),
        };
        // Price is added only for limit orders. LimitMaker also lands here as a limit.
        if (!isMarket)
            body["price"] = GateIoTradingMath.Price(intent.Price.Value);

        using var doc = await _http.PostAsync(
            OrdersPath, null, GateIoTradingMath.ToJson(body), credentials, cancellationToken: cancellationToken);

        // Only market buys are flagged, because only they were sized in quote. The fill must then
        // be derived from the filled total and average price.
        return ParseOrderResult(doc.RootElement, clientOrderId, isMarketBuy: isMarket && intent.Side == OrderSide.Buy);
    }

    /// <summary>
    /// Условный ордер (/spot/price_orders): <c>put.type</c> = market или limit.
    /// Тип условного ордера определяется источником (<see cref="ResolveKind"/>).
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteConditional(
        OrderIntent intent, string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Kind depends on the intent source as well as the type. It selects the trigger rule, the
        // registry entry and the returned marker.
        var kind = ResolveKind(intent);
        var isLimit = intent.Type is OrderType.StopLossLimit or OrderType.TakeProfitLimit;
        // The trigger falls back to Price when StopPrice is null; Validate has already required it
        // to be positive.
        var triggerPrice = intent.StopPrice ?? intent.Price.Value;
        // A pending stop's rule is chosen by comparing the trigger with the intent's current best
        // bid and ask. Stop-loss and take-profit rules depend only on kind and side.
        var rule = kind == ActiveOrderKind.PendingStop
            ? GateIoConditionalKind.RuleForPending(intent.Side, triggerPrice, intent.BestBidPrice, intent.BestAskPrice)
            : GateIoConditionalKind.RuleFor(kind, intent.Side);

        // Market conditional buys use the trigger price, not the best ask, as the quote reference.
        // For example, quantity 2 (unchanged by truncation), trigger 50 and no IntendedQuoteAmount
        // give a quote amount of 100.
        var (amount, amountError) = ResolveAmount(intent, !isLimit, triggerPrice);
        if (amountError is not null)
            return OrderExecutionResult.Failed(amountError);

        // The intent's TimeInForce is ignored here: limit puts are gtc with a price, market puts
        // are ioc without one.
        var put = new Dictionary<string, object?>
        {
            ["type"] = isLimit ? "limit" : "market",
            ["side"] = ConvertSide(intent.Side),
            ["amount"] = amount,
            ["account"] = "normal",
            ["time_in_force"] = isLimit ? "gtc" : "ioc",
        };
        if (isLimit)
            put["price"] = GateIoTradingMath.Price(intent.Price.Value);

        // Nested body: the trigger block holds price, rule and the fixed expiration, and the put
        // block describes the order placed once the trigger fires.
        var body = new Dictionary<string, object?>
        {
            ["market"] = symbol,
            ["trigger"] = new Dictionary<string, object?>
            {
                ["price"] = GateIoTradingMath.Price(triggerPrice),
                ["rule"] = rule,
                ["expiration"] = ConditionalExpirationSeconds,
            },
            ["put"] = put,
        };

        using var doc = await _http.PostAsync(
            PriceOrdersPath, null, GateIoTradingMath.ToJson(body), credentials, cancellationToken: cancellationToken);

        // A response without a positive id counts as a failure, and nothing is registered for it.
        var id = GateIoTradingMath.ReadId(doc.RootElement);
        if (id <= 0)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "price_orders"));

        // Реестр запоминает тип условного ордера.
        _registry.Set(MarketType.Spot, symbol, id, kind);

        _logger.LogInformation(
            "[Service] [GateIo] [Spot] [Trading] Условный ордер поставлен: {Symbol} {Kind} id={Id} trigger={Trigger} " +
            "rule={Rule}",
            symbol, kind, id, triggerPrice, rule);

        // The caller receives a marker built from kind and id as the client order id, with status
        // NEW and zero filled, since a conditional order has not traded yet.
        return OrderExecutionResult.Succeeded(
            id,
            GateIoOrderText.Marker(kind, id),
            "NEW",
            0m,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Источник → тип условного ордера: не Algorithm — pending; Algorithm — стоп-лосс или тейк-профит по типу ордера.
    /// </summary>
    private static ActiveOrderKind ResolveKind(OrderIntent intent)
    {
        // Every non-Algorithm source becomes PendingStop whatever the type. A manual
        // TakeProfitLimit, for example, is treated as a pending stop.
        if (intent.Source != OrderIntentSource.Algorithm)
            return ActiveOrderKind.PendingStop;
        // Only called for the four conditional types. StopLoss and StopLossLimit map to StopLoss;
        // TakeProfit and TakeProfitLimit map to TakeProfit.
        return intent.Type is OrderType.StopLossLimit or OrderType.StopLoss
            ? ActiveOrderKind.StopLoss
            : ActiveOrderKind.TakeProfit;
    }

    /// <summary>
    /// Сумма ордера.
    /// Рыночная покупка → сумма в quote: <c>IntendedQuoteAmount</c>, иначе <c>qty × referencePrice</c>
    /// (только при положительной референсной цене); суммы нет → <c>Trading.Error.QuoteAmountRequired</c>.
    /// Прочее → количество в base, обрезанное по <c>QuantityPrecision</c>; 0 после обрезки → <c>VolumeTooSmall</c>.
    /// </summary>
    private static (string? amount, string? error) ResolveAmount(
        OrderIntent intent, bool isMarketExecution, decimal? referencePrice)
    {
        // Computed for both branches. In the quote branch it is used only to derive a quote amount
        // when none was supplied.
        var truncatedQty = GateIoTradingMath.TruncateToStepSize(
            intent.Quantity.Value, intent.Instrument.QuantityPrecision);

        if (isMarketExecution && intent.Side == OrderSide.Buy)
        {
            // A supplied IntendedQuoteAmount is used as given, even when the truncated quantity is
            // 0. A supplied value of 0 or less is not replaced by the computed one and fails
            // below.
            var quoteAmount = intent.IntendedQuoteAmount;
            if (!quoteAmount.HasValue && referencePrice is > 0
                && truncatedQty > 0)
            {
                // When the instrument gives no quote precision, 8 digits are used.
                var quoteDigits = intent.Instrument.QuotePrecision ?? 8;
                quoteAmount = GateIoTradingMath.TruncateToStepSize(
                    truncatedQty * referencePrice.Value,
                    quoteDigits);
            }

            // Reached when no amount was supplied and the reference price or the truncated
            // quantity is not positive, or when the supplied amount is not positive.
            if (quoteAmount is null || quoteAmount <= 0)
                return (null, TradingError.Key("Trading.Error.QuoteAmountRequired", ExchangeLabel));

            return (GateIoTradingMath.FormatDecimal(quoteAmount.Value), null);
        }

        // Limit orders of either side and market sells are sized in base. A quantity below the
        // instrument's precision truncates to 0 and fails here.
        if (truncatedQty <= 0)
            return (null, "Trading.Error.VolumeTooSmall");

        return (GateIoTradingMath.FormatDecimal(truncatedQty), null);
    }

    /// <summary>
    /// Парсинг ответа обычного /spot/orders. Исполненный объём — <c>filled_amount</c>;
    /// если его нет: для рыночной покупки <c>filled_total / avg_deal_price</c>, иначе <c>amount − left</c>.
    /// </summary>
    private static OrderExecutionResult ParseOrderResult(JsonElement order, string requestedClientOrderId, bool isMarketBuy)
    {
        // The timestamp is local time, not a time read from the exchange response.
        var timestamp = DateTimeOffset.UtcNow;
        var id = GateIoTradingMath.ReadId(order);
        // A missing or non-positive id fails the result even though the HTTP call itself
        // succeeded.
        if (id <= 0)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "spot/orders"), null, timestamp);

        // clientOrderId из text ответа, иначе — запрошенный.
        var returnedId = GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(order, "text"));
        // Prefers the client id recovered from the response text, so the exchange's echo wins over
        // the locally generated one.
        var clientOrderId = string.IsNullOrEmpty(returnedId) ? requestedClientOrderId : returnedId;

        // Only closed and cancelled map to terminal states. A missing status defaults to open, and
        // open or any other value maps to NEW.
        var status = (GateIoJson.ReadString(order, "status") ?? "open").ToLowerInvariant() switch
        {
            "closed" => "FILLED",
            "cancelled" => "CANCELED",
            _ => "NEW",
        };

        // A positive filled_amount is taken as is. The fallbacks below run only when it is
        // missing, zero or negative.
        var filled = GateIoJson.ReadDecimalOrDefault(order, "filled_amount");
        if (filled <= 0)
        {
            // Market buy example: filled_total 50 and avg_deal_price 100 give 0.5, and an avg of 0
            // yields 0 instead of dividing by zero. Other orders: amount 1 and left 0.4 give 0.6,
            // with negatives clamped to 0.
            if (isMarketBuy)
            {
                var avg = GateIoJson.ReadDecimalOrDefault(order, "avg_deal_price");
                filled = avg > 0
                    ? GateIoJson.ReadDecimalOrDefault(order, "filled_total") / avg
                    : 0m;
            }
            else
            {
                // Нет filled_amount: filled = amount − left.
                filled = Math.Max(
                    0m,
                    GateIoJson.ReadDecimalOrDefault(order, "amount")
                    - GateIoJson.ReadDecimalOrDefault(order, "left"));
            }
        }

        return OrderExecutionResult.Succeeded(id, clientOrderId, status, filled, timestamp);
    }

    /// <summary>
    /// Either an order id or a client id is enough. A conditional order is detected only when a
    /// positive order id is given; a client id alone always goes to the regular orders path. An
    /// order already gone from the exchange is reported as a successful cancel.
    /// </summary>
    public async Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderCancelResult.Failed("Trading.Error.SymbolMissing");

        // A blank client id counts as missing, so null id plus empty string fails here.
        if (orderId is null && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed("Trading.Error.OrderIdMissing");

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            // Условный ордер: id есть в реестре либо clientOrderId — маркер.
            if (orderId is > 0 &&
                (_registry.IsConditional(MarketType.Spot, orderId.Value) || IsMarker(clientOrderId)))
            {
                // A marker client id without a positive order id does not reach this branch.
                return await CancelConditional(symbol, orderId.Value, clientOrderId, credentials, cancellationToken);
            }

            // Адрес сегмента — числовой id или префиксованное имя → text=t-<имя>.
            var segment = orderId is > 0
                ? orderId.Value.ToString()
                : GateIoOrderText.ToText(clientOrderId);
            // Nested so that a not-found error on the regular path can be retried as a conditional
            // cancel when a numeric id is known. Any other error falls through to the outer
            // handlers.
            try
            {
                // Regular cancels need the currency pair and account as query parameters. The
                // conditional delete below addresses the order by id only.
                using var doc = await _http.DeleteAsync(
                    $"{OrdersPath}/{segment}",
                    new Dictionary<string, string> { ["currency_pair"] = symbol, ["account"] = "spot" },
                    credentials,
                    cancellationToken);

                var cancelledId = GateIoTradingMath.ReadId(doc.RootElement);
                // The id comes from the response if positive, otherwise the requested id,
                // otherwise 0 for a cancel by client id only.
                return OrderCancelResult.Succeeded(
                    cancelledId > 0 ? cancelledId : orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }
            catch (GateIoApiException cancelEx) when (GateIoTradingErrors.IsOrderGone(cancelEx) && orderId is > 0)
            {
                // Среди обычных ордера нет — возможно, это условный: пробуем условный путь.
                return await CancelConditional(symbol, orderId.Value, clientOrderId, credentials, cancellationToken);
            }
        }
        catch (GateIoApiException ex)
        {
            // Идемпотентность: ордера уже нет — снимать нечего.
            if (GateIoTradingErrors.IsOrderGone(ex))
            {
                // Reached, for example, when a cancel by client id only finds no order. There is
                // no numeric id then, so the reported id is 0.
                _logger.LogInformation(
                    "[Service] [GateIo] [Spot] [Trading] Cancel: ордера уже нет ({Label}) — идемпотентный успех: " +
                    "{Symbol} id={Id}", ex.ErrorCode, symbol, orderId);
                return OrderCancelResult.Succeeded(orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }

            // Errors raised by the conditional fallback also land here, since that path rethrows
            // anything other than not found.
            _logger.LogWarning(
                "[Service] [GateIo] [Spot] [Trading] Отмена отклонена биржей: {Label} {Message}",
                ex.ErrorCode, ex.Message);
            return OrderCancelResult.Failed(
                GateIoTradingErrors.ToMessage(ex, "Trading.Error.CancelFailed", ExchangeLabel), ex.HttpStatus,
                DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            // Covers non-exchange failures such as network errors or a cancelled token; they are
            // reported, not rethrown.
            _logger.LogError(ex, "[Service] [GateIo] [Spot] [Trading] Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CancelFailed", ex.Message));
        }
    }

    /// <summary>Снятие условного ордера: ордера уже нет — идемпотентный успех.</summary>
    private async Task<OrderCancelResult> CancelConditional(
        string symbol, long id, string? clientOrderId, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Not found is swallowed and counted as cancelled. Any other exception propagates to
        // Cancel and leaves the registry entry in place.
        try
        {
            using var doc = await _http.DeleteAsync(
                $"{PriceOrdersPath}/{id}", null, credentials, cancellationToken);
        }
        catch (GateIoApiException ex) when (GateIoTradingErrors.IsOrderGone(ex))
        {
            _logger.LogInformation(
                "[Service] [GateIo] [Spot] [Trading] Cancel условного: уже нет ({Label}) — идемпотентный успех: {Symbol} id={Id}",
                ex.ErrorCode, symbol, id);
        }

        // Removed after a delete that either succeeded or found nothing, so the registry drops ids
        // that no longer exist on the exchange.
        _registry.Remove(MarketType.Spot, id);
        return OrderCancelResult.Succeeded(id, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// True for any string longer than three characters whose third character is '#'. For example,
    /// "ab#1" matches and "ab#" does not.
    /// </summary>
    private static bool IsMarker(string? clientOrderId) =>
        !string.IsNullOrEmpty(clientOrderId) && clientOrderId.Length > 3 && clientOrderId[2] == '#';

    /// <summary>
    /// Перенос цены: обычный ордер — нативный PATCH;
    /// условный — cancel → post с новой ценой,
    /// с восстановлением старой версии при провале post.
    /// </summary>
    public async Task<OrderModifyResult> Modify(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        ActiveOrderKind kind = ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default)
    {
        // Only Regular and PendingStop kinds can be moved. Argument and credential checks run
        // before the in-flight guard is taken, so their early returns leave nothing to release.
        if (string.IsNullOrEmpty(symbol))
            return OrderModifyResult.Failed("Trading.Error.SymbolMissing");

        if (orderId is null or <= 0)
            return OrderModifyResult.Failed("Trading.Error.OrderIdMissing");

        if (newPrice <= 0)
            return OrderModifyResult.Failed("Trading.Error.PriceZero");

        // Поддерживаются только обычные и pending-условные ордера.
        if (kind is not ActiveOrderKind.Regular and not ActiveOrderKind.PendingStop)
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyUnsupported", kind));

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        // A second Modify for the same order id fails with ModifyInProgress while the first is
        // running. The guard is keyed by id only, not by symbol.
        if (!_modifyInFlight.TryAdd(orderId.Value, 0))
            return OrderModifyResult.Failed("Trading.Error.ModifyInProgress");

        try
        {
            // A caller-supplied PendingStop kind or a registry hit takes the
            // cancel-and-repost path, since conditional orders have no native amend here.
            if (kind == ActiveOrderKind.PendingStop
                || _registry.IsConditional(MarketType.Spot, orderId.Value))
            {
                // The conditional path returns the new order's id, which differs from orderId. The
                // guard below is still released under the old id.
                return await ModifyConditionalViaCancelPlace(symbol, orderId.Value, newPrice, credentials, cancellationToken);
            }

            // Нативный PATCH /spot/orders/{id} с новой ценой.
            var body = GateIoTradingMath.ToJson(new Dictionary<string, object?>
            {
                ["price"] = GateIoTradingMath.Price(newPrice),
            });

            // The body carries only the new price; currency pair and account go as query
            // parameters.
            using var doc = await _http.PatchAsync(
                $"{OrdersPath}/{orderId.Value}",
                new Dictionary<string, string> { ["currency_pair"] = symbol, ["account"] = "spot" },
                body,
                credentials,
                cancellationToken);

            var newOrderId = GateIoTradingMath.ReadId(doc.RootElement);
            var returnedId = GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(doc.RootElement, "text"));

            _logger.LogInformation(
                "[Service] [GateIo] [Spot] [Trading] Amend: {Symbol} id={Id} → price={Price}",
                symbol, orderId, newPrice);

            // Falls back to the requested id and then to the caller's client id when the response
            // lacks either.
            return OrderModifyResult.Succeeded(
                newOrderId > 0 ? newOrderId : orderId.Value,
                !string.IsNullOrEmpty(returnedId) ? returnedId : (clientOrderId ?? string.Empty),
                DateTimeOffset.UtcNow);
        }
        catch (GateIoApiException ex)
        {
            _logger.LogWarning(
                "[Service] [GateIo] [Spot] [Trading] Перенос отклонён биржей: {Label} {Message}",
                ex.ErrorCode, ex.Message);
            // Not-found errors, including one raised by the conditional path's cancel step, become
            // OrderNotFound. Other rejections carry the exchange code and message.
            return OrderModifyResult.Failed(
                GateIoTradingErrors.IsOrderGone(ex)
                    ? "Trading.Error.OrderNotFound"
                    : TradingError.Key("Trading.Error.ModifyRejected", ex.ErrorCode + ": " + ex.Message),
                ex.HttpStatus,
                DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Spot] [Trading] Ошибка Modify");
            // Also receives the InvalidOperationException thrown when a conditional restore fails.
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyFailed", ex.Message));
        }
        finally
        {
            // Runs on every exit from the try block, including exceptions, so a failed modify
            // never blocks later ones for the same id.
            _modifyInFlight.TryRemove(orderId.Value, out _);
        }
    }

    /// <summary>
    /// Перенос условного ордера: cancel старой версии → post новой.
    /// Тело читается по id: put (условия исполнения) и trigger (правило/истечение).
    /// </summary>
    private async Task<OrderModifyResult> ModifyConditionalViaCancelPlace(
        string symbol, long oldId, decimal newPrice, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Declared outside the try so the document can be disposed by the using block below after
        // the not-found case has been handled.
        JsonDocument original;
        try
        {
            original = await _http.GetAsync(
                $"{PriceOrdersPath}/{oldId}", null, credentials, cancellationToken);
        }
        catch (GateIoApiException ex) when (GateIoTradingErrors.IsOrderGone(ex))
        {
            return OrderModifyResult.Failed("Trading.Error.OrderNotFound");
        }

        using (original)
        {
            var orderElement = original.RootElement;
            // A missing status is treated as open. Any other value fails with OrderNotActive and
            // the order is left untouched.
            var status = GateIoJson.ReadString(orderElement, "status") ?? "open";
            if (!string.Equals(status, "open", StringComparison.OrdinalIgnoreCase))
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.OrderNotActive", status));

            // Both blocks are required, because the repost and the restore body are rebuilt from
            // them.
            if (!orderElement.TryGetProperty("put", out var putElement)
                || !orderElement.TryGetProperty("trigger", out var triggerElement))
            {
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", $"price_orders/{oldId}"));
            }

            // Only the listed fields are copied; a field absent in the response is simply omitted
            // from both bodies.
            var put = ToDictionary(putElement, "type", "side", "price", "amount", "account", "time_in_force");
            var trigger = ToDictionary(triggerElement, "price", "rule", "expiration");
            // Тип ордера: из реестра, иначе — pending.
            _registry.TryGet(MarketType.Spot, symbol, oldId, out var kind);
            // The kind comes from the registry when present. A Regular kind, whether found or
            // defaulted, is turned into PendingStop so the marker and registry entry name a
            // conditional kind.
            if (kind == ActiveOrderKind.Regular)
                kind = ActiveOrderKind.PendingStop;

            // Copies are taken because trigger and put are changed below. oldBody keeps the order
            // as read, including its original expiration, for a restore.
            var oldBody = new Dictionary<string, object?>
            {
                ["market"] = symbol,
                ["trigger"] = new Dictionary<string, object?>(trigger),
                ["put"] = new Dictionary<string, object?>(put),
            };

            // For a limit conditional with trigger 100 and limit price 99, a move to 105 sets both
            // to 105, so the gap between trigger and limit price is not kept.
            trigger["price"] = GateIoTradingMath.Price(newPrice);
            // У лимитного условного ордера вместе с триггером переносится и цена исполнения;
            // у рыночного <c>put.price</c> не трогаем.
            if (string.Equals(put.GetValueOrDefault("type") as string, "limit", StringComparison.OrdinalIgnoreCase))
                put["price"] = GateIoTradingMath.Price(newPrice);
            var newBody = new Dictionary<string, object?>
            {
                ["market"] = symbol,
                ["trigger"] = trigger,
                ["put"] = put,
            };

            // An error other than "order gone" aborts the modify here; "order gone" reaches
            // Modify, which reports the order as not found and posts no new version.
            try
            {
                // The old order is removed before the new one is posted, so two live versions
                // never coexist. For a short time neither exists.
                using var cancelDoc = await _http.DeleteAsync(
                    $"{PriceOrdersPath}/{oldId}", null, credentials, cancellationToken);
            }
            catch (GateIoApiException ex) when (!GateIoTradingErrors.IsOrderGone(ex))
            {
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyCancelFailed", ex.ErrorCode + ": " + ex.Message));
            }

            // Removed before posting, so a post that throws cannot leave the cancelled id
            // registered.
            _registry.Remove(MarketType.Spot, oldId);
            try
            {
                using var postDoc = await _http.PostAsync(
                    PriceOrdersPath, null, GateIoTradingMath.ToJson(newBody), credentials, cancellationToken: cancellationToken);

                // A post that returns no id is handled like a rejection: the old order is reposted
                // and a failure is returned.
                var newId = GateIoTradingMath.ReadId(postDoc.RootElement);
                if (newId <= 0)
                {
                    await TryRestoreConditional(symbol, oldBody, kind, credentials, cancellationToken);
                    return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", "empty response"));
                }

                // The new id is registered with the old kind, so later Cancel and Modify calls
                // route it to the conditional path.
                _registry.Set(MarketType.Spot, symbol, newId, kind);

                _logger.LogInformation(
                    "[Service] [GateIo] [Spot] [Trading] Перенос условного: {Symbol} {OldId} → {NewId} trigger={Trigger}",
                    symbol, oldId, newId, newPrice);

                // Маркер новой версии — с тем же типом, что у старой.
                return OrderModifyResult.Succeeded(newId, GateIoOrderText.Marker(kind, newId), DateTimeOffset.UtcNow);
            }
            catch (GateIoApiException ex)
            {
                // Any exchange rejection of the new post triggers a restore. Other exceptions,
                // such as network errors or cancellation, also trigger a restore below, which is
                // not bound to the caller's cancellation token.
                await TryRestoreConditional(symbol, oldBody, kind, credentials, cancellationToken);
                // ModifyRestored is returned only if the restore succeeded. A failed restore
                // throws out of this handler to Modify's generic catch.
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", ex.ErrorCode + ": " + ex.Message));
            }
            catch (Exception ex)
            {
                // Passes CancellationToken.None so the restore still runs when the caller's token
                // caused the failure.
                await TryRestoreConditional(symbol, oldBody, kind, credentials, CancellationToken.None);
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", ex.Message));
            }
        }
    }

    /// <summary>
    /// A failed or empty restore is logged and thrown as <see cref="InvalidOperationException"/>,
    /// so Modify reports a failure instead of a restore.
    /// </summary>
    private async Task TryRestoreConditional(
        string symbol, Dictionary<string, object?> oldBody, ActiveOrderKind kind,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Reposts the old trigger and put as read, including the original expiration value rather
        // than a fresh one.
        try
        {
            using var restoreDoc = await _http.PostAsync(
                PriceOrdersPath, null, GateIoTradingMath.ToJson(oldBody), credentials, cancellationToken: cancellationToken);
            var restored = GateIoTradingMath.ReadId(restoreDoc.RootElement);
            // Thrown inside the try, so an empty restore response is logged and wrapped like any
            // other restore failure.
            if (restored <= 0)
                throw new InvalidOperationException("empty response");
            // The restored order gets a new exchange id, and it is registered under that id.
            _registry.Set(MarketType.Spot, symbol, restored, kind);
            _logger.LogWarning(
                "[Service] [GateIo] [Spot] [Trading] Условный ордер восстановлен на старом месте: {Symbol} id={Id}",
                symbol, restored);
        }
        catch (Exception restoreEx)
        {
            _logger.LogError(
                restoreEx,
                "[Service] [GateIo] [Spot] [Trading] НЕ УДАЛОСЬ восстановить условный ордер после неудачного переноса: " +
                "{Symbol} — требуется ручная постановка",
                symbol);
            // Wrapped with the symbol and the original error as inner exception; callers see this
            // as a failed modify.
            throw new InvalidOperationException($"restore failed for {symbol}: {restoreEx.Message}", restoreEx);
        }
    }

    /// <summary>
    /// Copies the requested fields of a JSON object into plain values. Strings stay strings, whole
    /// numbers become long and others decimal, booleans become bool, and any other kind becomes
    /// null. For example, an expiration of 2592000 becomes a long and 1.5 becomes a decimal.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(JsonElement element, params string[] fields)
    {
        var dict = new Dictionary<string, object?>();
        foreach (var field in fields)
        {
            if (!element.TryGetProperty(field, out var value))
                continue;

            dict[field] = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.TryGetInt64(out var i64) ? i64 : value.GetDecimal(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }

        return dict;
    }

    /// <summary>
    /// Any side other than Sell is sent as buy.
    /// </summary>
    private static string ConvertSide(OrderSide side) => side == OrderSide.Sell ? "sell" : "buy";

    /// <summary>
    /// Only used for regular limit orders. LimitMaker is always post-only, whatever TimeInForce
    /// says; GTX also maps to post-only. IOC and FOK pass through, and every other value becomes
    /// gtc.
    /// </summary>
    private static string ConvertTimeInForce(OrderIntent intent) => intent.Type switch
    {
        OrderType.LimitMaker => "poc", // TP/SL-лимит: Post-Only
        _ => intent.TimeInForce switch
        {
            TimeInForce.IOC => "ioc",
            TimeInForce.FOK => "fok",
            TimeInForce.GTX => "poc",
            _ => "gtc",
        },
    };
}
