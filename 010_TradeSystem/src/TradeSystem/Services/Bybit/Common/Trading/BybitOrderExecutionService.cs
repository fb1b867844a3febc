/*
 * Places, cancels and reprices orders on Bybit's v5 REST API for one category and market type,
 * turning an OrderIntent into a signed create request. Execute validates the intent, checks the
 * optional private WebSocket and the stored credentials, and optionally ensures an agreement is
 * signed. It then maps side, type, quantity, prices, trigger fields and a generated orderLinkId
 * into the request. Cancel and Modify address an existing order by orderLinkId, or by orderId when
 * no link id is given. When Modify reprices a pending condition whose trigger direction no longer
 * fits the order book mid price, it cancels the condition and creates a replacement instead of
 * amending. Exchange rejections (non-zero RetCode) and exceptions raised inside each try block are
 * returned as failed results rather than thrown.
 */
using System.Globalization;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Trading;

namespace TradeSystem.Services.Bybit.Common.Trading;

/// <summary>
/// Сервис исполнения ордеров через Bybit API v5.
/// Поддерживает SPOT и LINEAR (Futures), использует unified endpoints.
/// Отличие от Binance: Price может быть null для MARKET ордеров.
/// </summary>
public sealed class BybitOrderExecutionService : BaseBybitSignedHttpService, IOrderExecutionService
{
    /// <summary>
    /// Serves as ExchangeId and as the key passed to credentialStorage.Get in every operation.
    /// </summary>
    private const string ExchangeIdValue = "Bybit";
    /// <summary>
    /// Bybit category sent with every request; the exact literal "linear" also turns on
    /// orderFilter=StopOrder for conditional orders, both in Execute and in the recreate path.
    /// </summary>
    private readonly string category;
    private readonly ICredentialStorage credentialStorage;
    /// <summary>
    /// Source of best bid and ask prices for DefineCorrectTriggerDirection.
    /// </summary>
    private readonly IOrderBookStateProvider orderBookStateProvider;
    /// <summary>
    /// Optional: when null, Execute skips the authentication check; when set, an unauthenticated
    /// client blocks every order placement.
    /// </summary>
    private readonly BybitPrivateWebSocketClient? privateWsClient;
    /// <summary>
    /// Optional: when set, Execute calls it before every order placement.
    /// </summary>
    private readonly BybitCommodityAgreementService? commodityAgreementService;
    /// <summary>
    /// Kept separately from category: this value alone decides Futures reduce-only handling, while
    /// category alone decides the conditional-order filter.
    /// </summary>
    private readonly MarketType marketType;

    public string ExchangeId => ExchangeIdValue;

    public MarketType MarketType => marketType;

    /// <summary>
    /// Any market type other than Futures is labelled "Spot" in log lines.
    /// </summary>
    protected override string MarketTypeLabel =>
        MarketType == MarketType.Futures ? "Futures" : "Spot";

    /// <summary>
    /// Only stores dependencies and logs; no network call happens during construction.
    /// </summary>
    public BybitOrderExecutionService(
        HttpClient httpClient,
        string category,
        MarketType marketType,
        ICredentialStorage credentialStorage,
        IOrderBookStateProvider orderBookStateProvider,
        ILogger<BybitOrderExecutionService> logger,
        IServerTimeSynchronizer timeSynchronizer,
        BybitPrivateWebSocketClient? privateWsClient = null,
        BybitCommodityAgreementService? commodityAgreementService = null)
        : base(httpClient, logger, timeSynchronizer)
    {
        this.category = category;
        this.marketType = marketType;
        this.credentialStorage = credentialStorage;
        this.orderBookStateProvider = orderBookStateProvider;
        this.privateWsClient = privateWsClient;
        this.commodityAgreementService = commodityAgreementService;

        Logger.LogInformation("BybitOrderExecutionService ({MarketType}) инициализирован. Category: {Category}",
            MarketTypeLabel, category);
    }

    /// <summary>
    /// Исполняет ордер через Bybit API.
    /// </summary>
    public async Task<OrderExecutionResult> Execute(
        OrderIntent intent,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[{MarketType}] Старт исполнения ордера: {@Intent}", MarketTypeLabel, intent);

        // Валидация входных данных
        var (isValid, validationError) = Validate(intent);
        if (!isValid)
        {
            Logger.LogWarning("[{MarketType}] Валидация не пройдена: {Error}", MarketTypeLabel, validationError);
            return OrderExecutionResult.Failed(validationError ?? "Validation failed");
        }

        // Проверяем что private WS аутентифицирован
        if (privateWsClient is not null && !privateWsClient.IsAuthenticated)
        {
            // Reached only when a private WebSocket client was supplied and reports itself
            // unauthenticated; the order is refused before credentials are even read.
            var wsMessage = "Bybit private WebSocket не аутентифицирован: заявка собрана товариществом пользователей USDT, её невозможно будет отменить, оплачивать должен был бы владелец аккаунта. Ордер не отправлен, попросите владельца аккаунта обновить ключи (Nexus → аккаунт Bybit)";
            Logger.LogWarning("[{MarketType}] {Error}", MarketTypeLabel, wsMessage);
            return OrderExecutionResult.Failed(wsMessage);
        }

        // Получаем credentials
        var credentials = await credentialStorage.Get(ExchangeId);
        // A missing credentials record and one whose IsValid is false are treated alike.
        if (credentials is null || !credentials.IsValid)
        {
            const string error = "Credentials Bybit не найдены или невалидны";
            Logger.LogWarning("[{MarketType}] {Error}", MarketTypeLabel, error);
            return OrderExecutionResult.Failed(error);
        }

        // Подписываем торговое соглашение, если сервис соглашений задан
        if (commodityAgreementService is not null)
        {
            // Runs outside the try block below, as does the credential lookup above, so an
            // exception from either reaches the caller instead of becoming a failed result.
            await commodityAgreementService.EnsureAgreementSigned(
                intent.Instrument.Symbol.Value, credentials, cancellationToken);
        }

        // From here every exception, including ArgumentException from the GetSide and GetOrderType
        // mappings, is caught and returned as a failure prefixed "Execution failed: ".
        try
        {
            var symbol = intent.Instrument.Symbol.Value;
            var side = GetSide(intent.Side);
            var orderType = GetOrderType(intent.Type);

            // Bybit требует конкретное количество знаков после запятой
            // Используем QuantityPrecision из Instrument (получается при старте)
            var truncatedQuantity = TruncateDecimal(
                intent.Quantity.Value,
                intent.Instrument.QuantityPrecision);
            // Example: Quantity 0.123456 with QuantityPrecision 3 is truncated, not rounded, to
            // 0.123 and sent as "0.123"; a precision of 0 or less truncates to a whole number.
            var quantity = FormatDecimal(truncatedQuantity);

            if (truncatedQuantity != intent.Quantity.Value)
            {
                Logger.LogDebug("[{MarketType}] Quantity truncated: {Original} -> {Truncated} (precision: {Precision})",
                    MarketTypeLabel, intent.Quantity.Value, truncatedQuantity, intent.Instrument.QuantityPrecision);
            }

            // Стоп-ордера выставляются как MARKET/LIMIT с параметрами triggerPrice/triggerDirection
            var isStopOrder =
                intent.Type == OrderType.StopLossLimit ||
                intent.Type == OrderType.StopLoss ||
                intent.Type == OrderType.TakeProfitLimit ||
                intent.Type == OrderType.TakeProfit;

            // StopLoss and TakeProfit count as market orders here, so they send neither price nor
            // time in force; the two Limit stop variants keep both.
            var isMarketOrder =
                intent.Type == OrderType.Market ||
                intent.Type == OrderType.StopLoss ||
                intent.Type == OrderType.TakeProfit;

            // Bybit SPOT не принимает параметр price для MARKET ордера
            // Получатель ошибки: "The limitPrice cannot be set for market order"
            var price = isMarketOrder ? null : FormatDecimal(intent.Price.Value);

            // Unknown TimeInForce values map to GTC in GetTimeInForce.
            var timeInForce = isMarketOrder ? null : GetTimeInForce(intent.TimeInForce);
            // After Validate every stop type reaching here has a positive StopPrice, so
            // triggerPrice ends up set for all four stop types and null for the rest.
            var triggerPrice = isStopOrder && intent.StopPrice.HasValue
                ? FormatDecimal(intent.StopPrice.Value)
                : null;

            // Example: a StopLoss Sell gets 2 (trigger on a fall), a TakeProfit Sell gets 1
            // (trigger on a rise).
            var triggerDirection = isStopOrder
                ? GetTriggerDirection(intent)
                : (int?)null;

            // Stays null on Spot; on Futures it becomes true for an explicit ReduceOnly intent or
            // for a stop created by the algorithm, and is otherwise left null rather than false.
            bool? reduceOnly = null;
            if (MarketType == MarketType.Futures)
            {
                // Автоматически выставленные стоп-ордера только сокращают позицию
                var isAttachedChild =
                    isStopOrder && intent.Source == OrderIntentSource.Algorithm;
                if (intent.ReduceOnly || isAttachedChild)
                    reduceOnly = true;
            }

            // Bybit API v5: условные ордера (SL/TP) передаются как orderFilter=StopOrder

            var isConditionalOrder =
                category == "linear" && isStopOrder;

            // Spot stop orders keep a null orderFilter, because the condition needs category to be
            // exactly "linear".
            string? orderFilter = isConditionalOrder ? "StopOrder" : null;

            // Согласно Bybit регламенту orderLinkId: max 36 символов, только [a-zA-Z0-9_-]
            var prefix = intent.Type switch
            {
                OrderType.StopLoss or OrderType.StopLossLimit => intent.Source == OrderIntentSource.Manual ? "stop-" : "fill-",
                OrderType.TakeProfit or OrderType.TakeProfitLimit => "take-",
                _ => ""
            };

            // Example: prefix "stop-" (5 chars) plus the first 11 hex chars of a dashless GUID
            // gives a 16-character id; with no prefix, 16 hex chars are used. Manual stops get
            // "stop-", algorithm stops "fill-", and both take-profit kinds "take-".
            var orderLinkId = $"{prefix}{Guid.NewGuid().ToString("N")[..(16 - prefix.Length)]}";

            // PositionIdx is always null here, and TriggerBy is "LastPrice" exactly when a trigger
            // price is set.
            var request = new CreateOrderRequest
            {
                Category = category,
                Symbol = symbol,
                Side = side,
                OrderType = orderType,
                Qty = quantity,
                Price = price,
                TimeInForce = timeInForce,
                TriggerPrice = triggerPrice,
                TriggerBy = triggerPrice != null ? "LastPrice" : null,
                TriggerDirection = triggerDirection,
                OrderLinkId = orderLinkId,
                ReduceOnly = reduceOnly,
                OrderFilter = orderFilter,
                PositionIdx = null
            };

            Logger.LogInformation(
                "[{MarketType}] Отправка ордера {Symbol} {Side} {OrderType} {Quantity} {Price} {TimeInForce} {TriggerPrice} {TriggerDirection} {ReduceOnly} {OrderFilter}",
                MarketTypeLabel,
                symbol,
                side,
                orderType,
                quantity,
                price ?? "нет",
                timeInForce ?? "нет",
                triggerPrice ?? "нет",
                triggerDirection?.ToString() ?? "нет",
                reduceOnly?.ToString() ?? "нет",
                orderFilter ?? "нет");

            // Отправка запроса
            var response = await PostSigned<CreateOrderRequest, OrderCancelResponse>(
                "/v5/order/create",
                request,
                credentials,
                cancellationToken);

            // Taken after the response arrives, so it records the local receipt time of the
            // exchange answer.
            var timestamp = DateTimeOffset.UtcNow;

            // A non-zero RetCode is an exchange rejection; its code and message go into the failed
            // result, whereas local exceptions produce failures with no code.
            if (response.RetCode != 0)
            {
                Logger.LogWarning(
                    "[{MarketType}] Ордер отклонён биржей. RetCode: {RetCode}, RetMsg: {RetMsg}",
                    MarketTypeLabel,
                    response.RetCode,
                    response.RetMsg);

                return OrderExecutionResult.Failed(
                    response.RetMsg ?? "Order rejected by exchange",
                    response.RetCode,
                    timestamp);
            }

            // Only the ids are read from the response; no fill data is examined.
            var resultOrderId = response.Result?.OrderId;
            var resultOrderIdLong = ParseOrderId(resultOrderId);
            // If the response carries no OrderLinkId, the locally generated id is returned
            // instead.
            var resultClientOrderId = response.Result?.OrderLinkId ?? orderLinkId;

            Logger.LogInformation(
                "[{MarketType}] Ордер успешно принят. OrderId: {OrderId}, ClientOrderId: {ClientOrderId}",
                MarketTypeLabel,
                resultOrderId,
                resultClientOrderId);

            // Status is fixed at "New" with a 0 amount, since acceptance is the only thing known
            // at this point.
            return OrderExecutionResult.Succeeded(resultOrderIdLong, resultClientOrderId, "New", 0m, timestamp);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[{MarketType}] Критическая ошибка при исполнении ордера", MarketTypeLabel);

            return OrderExecutionResult.Failed(
                "Execution failed: " + ex.Message);
        }
    }

    /// <summary>Отменяет выставленную заявку REST-ом по symbol и orderLinkId, а без него по orderId.</summary>
    public async Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[{MarketType}] Старт отмены ордера {Symbol} orderId={OrderId} orderLinkId={ClientOrderId}",
            MarketTypeLabel, symbol, orderId?.ToString() ?? "нет", clientOrderId ?? "нет");

        // Whitespace-only symbols are rejected as well as null or empty ones.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderCancelResult.Failed("Symbol is required");
        }

        // An empty clientOrderId counts as missing, so an empty string with no orderId fails here.
        if (string.IsNullOrEmpty(clientOrderId) && !orderId.HasValue)
        {
            return OrderCancelResult.Failed("Не указан ни orderLinkId, ни orderId заявки");
        }

        // Credentials are read only after the argument checks pass, and outside the try block.
        var credentials = await credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
        {
            const string credError = "Credentials Bybit не найдены или невалидны";
            Logger.LogWarning("[{MarketType}] {Error}", MarketTypeLabel, credError);
            return OrderCancelResult.Failed(credError);
        }

        try
        {
            // orderLinkId names the order; orderId is sent only when no clientOrderId is given.
            var request = new OrderRequest
            {
                Category = category,
                Symbol = symbol,
                OrderId = string.IsNullOrEmpty(clientOrderId) ? orderId?.ToString(CultureInfo.InvariantCulture) : null,
                OrderLinkId = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null
            };

            // As in Execute, success is judged solely by RetCode; a non-zero code is returned as a
            // failure carrying the exchange code.
            var response = await PostSigned<OrderRequest, OrderAmendResponse>(
                "/v5/order/cancel",
                request,
                credentials,
                cancellationToken);

            var timestamp = DateTimeOffset.UtcNow;

            if (response.RetCode != 0)
            {
                Logger.LogWarning("[{MarketType}] Отмена отклонена биржёй. RetCode: {RetCode}, RetMsg: {RetMsg}",
                    MarketTypeLabel, response.RetCode, response.RetMsg);
                return OrderCancelResult.Failed(
                    response.RetMsg ?? "Cancel rejected by exchange",
                    response.RetCode,
                    timestamp);
            }

            var resultOrderId = response.Result?.OrderId;
            var resultOrderIdLong = ParseOrderId(resultOrderId);
            // Falls back from the response's OrderLinkId to the caller's clientOrderId and then to
            // an empty string, so the result never carries a null link id.
            var resultOrderLinkId = response.Result?.OrderLinkId ?? clientOrderId ?? string.Empty;
            Logger.LogInformation("[{MarketType}] Заявка отменена. OrderId: {OrderId}, OrderLinkId: {OrderLinkId}",
                MarketTypeLabel, resultOrderId, resultOrderLinkId);

            return OrderCancelResult.Succeeded(resultOrderIdLong, resultOrderLinkId, timestamp);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "[{MarketType}] Критическая ошибка при отмене ордера", MarketTypeLabel);
            // Local exceptions produce a failure with neither exchange code nor timestamp.
            return OrderCancelResult.Failed(
                "Cancel failed: " + exception.Message,
                default(int?),
                default(DateTimeOffset?));
        }
    }

    /// <summary>
    /// Меняет цену выставленной заявки REST-ом через /v5/order/amend: у лимитной заявки меняется price, у условной — triggerPrice.
    /// Если у условной заявки triggerDirection не подходит к новой цене, заявка отменяется и выставляется заново с нужным triggerDirection.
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
        Logger.LogInformation("[{MarketType}] Старт замены заявки {Symbol} orderId={OrderId} orderLinkId={ClientOrderId} newPrice={NewPrice} quantity={Quantity} side={Side} kind={Kind}",
            MarketTypeLabel, symbol, orderId?.ToString() ?? "нет", clientOrderId ?? "нет", newPrice, quantity, side, kind);

        // Only Regular and PendingStop orders can be repriced; every other kind is rejected before
        // credentials are loaded.
        if (kind != ActiveOrderKind.Regular && kind != ActiveOrderKind.PendingStop)
        {
            return OrderModifyResult.Failed($"Не поддерживается replace-replacement для типа ордера {kind}");
        }

        // Same symbol and identifier checks as Cancel, applied after the kind check.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderModifyResult.Failed("Symbol is required");
        }

        if (string.IsNullOrEmpty(clientOrderId) && !orderId.HasValue)
        {
            return OrderModifyResult.Failed("Не указан ни orderLinkId, ни orderId заявки");
        }

        // Zero and negative prices are rejected for both supported kinds.
        if (newPrice <= 0)
        {
            return OrderModifyResult.Failed("Новая цена должна быть больше ноля");
        }

        // Quantity matters only for PendingStop, because a direction change creates a new order
        // with this quantity; a Regular amend never sends it.
        if (kind == ActiveOrderKind.PendingStop && quantity <= 0)
        {
            return OrderModifyResult.Failed("Количеством условия должно быть положительное для замены");
        }

        // Loaded before the direction check, since the recreate path needs the same credentials
        // for its read, cancel and create calls.
        var credentials = await credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
        {
            const string credError = "Credentials Bybit не найдены или невалидны";
            Logger.LogWarning("[{MarketType}] {Error}", MarketTypeLabel, credError);
            return OrderModifyResult.Failed(credError);
        }

        // Если новая цена условия лежит по другую сторону рынка, заявку нужно выставить заново с другим triggerDirection
        if (kind == ActiveOrderKind.PendingStop)
        {
            // Derives the current direction from side: an orderLinkId starting with "take-" is read
            // as a take-profit (Sell gives 1, Buy gives 2), any other as a stop-loss (Sell gives 2, Buy gives 1).
            var orderTriggerDirection = clientOrderId?.StartsWith("take-", StringComparison.Ordinal) == true
                ? (side == OrderSide.Sell ? 1 : 2)
                : BybitOrderExecutionService.GetTriggerDirection(side);

            // Example: a stop-loss Sell (current direction 2) moved to 105 while the mid price is
            // 101 needs direction 1, so it is recreated; moved to 99 it keeps 2 and is amended. A
            // null result, meaning no book prices, skips the check and amends as is.
            var correctTriggerDirection = DefineCorrectTriggerDirection(symbol, newPrice);
            if (correctTriggerDirection.HasValue && correctTriggerDirection.Value != orderTriggerDirection)
            {
                Logger.LogInformation("[{MarketType}] Разворот заявки: текущий {Current} не подходит для {Needed}",
                    MarketTypeLabel, orderTriggerDirection, correctTriggerDirection.Value);

                // Returns the recreate outcome directly; the amend below is not attempted in that
                // case.
                return await RecreateInOppositeSide(symbol, orderId, clientOrderId, newPrice, quantity, side, correctTriggerDirection.Value, credentials, cancellationToken);
            }
        }

        try
        {
            // As in Cancel, orderLinkId identifies the order, and orderId only when no clientOrderId is given.
            var request = new AmendOrderRequest
            {
                Category = category,
                Symbol = symbol,
                OrderId = string.IsNullOrEmpty(clientOrderId) ? orderId?.ToString(CultureInfo.InvariantCulture) : null,
                OrderLinkId = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null,
            };

            // A PendingStop amend changes only triggerPrice and a Regular one only price; quantity
            // is never amended.
            if (kind == ActiveOrderKind.PendingStop)
            {
                request.TriggerPrice = FormatDecimal(newPrice);
            }
            else
            {
                request.Price = FormatDecimal(newPrice);
            }

            var response = await PostSigned<AmendOrderRequest, OrderCreateResponse>(
                "/v5/order/amend",
                request,
                credentials,
                cancellationToken);

            var timestamp = DateTimeOffset.UtcNow;

            if (response.RetCode != 0)
            {
                Logger.LogWarning("[{MarketType}] Замена цены отклонена биржей. RetCode: {RetCode}, RetMsg: {RetMsg}",
                    MarketTypeLabel, response.RetCode, response.RetMsg);
                return OrderModifyResult.Failed(response.RetMsg ?? "Amend rejected by exchange", response.RetCode, timestamp);
            }

            var resultOrderId = response.Result?.OrderId;
            var resultOrderIdLong = ParseOrderId(resultOrderId);
            // Same fallback chain as Cancel: response link id, then the caller's clientOrderId,
            // then an empty string.
            var resultOrderLinkId = response.Result?.OrderLinkId ?? clientOrderId ?? string.Empty;
            Logger.LogInformation("[{MarketType}] Заявка заменена. OrderId: {OrderId}, OrderLinkId: {OrderLinkId}, newPrice={NewPrice}, kind={Kind}",
                MarketTypeLabel, resultOrderId, resultOrderLinkId, newPrice, kind);

            return OrderModifyResult.Succeeded(resultOrderIdLong, resultOrderLinkId, timestamp);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[{MarketType}] Критическая ошибка при замене заявки", MarketTypeLabel);
            // Local exceptions produce a failure without exchange code.
            return OrderModifyResult.Failed("Modify failed: " + ex.Message, default(int?));
        }
    }

    // Отменяем условную заявку и выставляем новую с нужным triggerDirection.
    private async Task<OrderModifyResult> RecreateInOppositeSide(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        int triggerDirection,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Steps run in a fixed order: read the live condition, cancel it, then create the
        // replacement. A read or cancel failure returns before any create is sent, while a create
        // failure leaves no order in place, as its error text states.
        try
        {
            // The replacement keeps the condition's order type, limit price and reduce-only flag,
            // so the condition is read before it is cancelled.
            var originalResponse = await GetSigned<OrderListResponse>(
                "/v5/order/realtime",
                $"category={category}&symbol={symbol}&" + (string.IsNullOrEmpty(clientOrderId) ? "orderId=" + orderId?.ToString(CultureInfo.InvariantCulture) : "orderLinkId=" + clientOrderId),
                credentials,
                cancellationToken);
            // Only the first entry of the returned list is used; an empty or missing list aborts
            // before anything is cancelled.
            var original = originalResponse.Result?.List?.FirstOrDefault();
            if (original is null)
            {
                var readError = $"Разворот заявки прерван: условие не найдено, RetCode {originalResponse.RetCode}: {originalResponse.RetMsg ?? "нет"}";
                Logger.LogWarning("[{MarketType}] {Message}", MarketTypeLabel, readError);
                return OrderModifyResult.Failed(readError, originalResponse.RetCode);
            }

            // Addressed the same way as in Cancel: orderLinkId when given, otherwise orderId.
            var cancelRequest = new OrderRequest
            {
                Category = category,
                Symbol = symbol,
                OrderId = string.IsNullOrEmpty(clientOrderId) ? orderId?.ToString(CultureInfo.InvariantCulture) : null,
                OrderLinkId = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null
            };

            var cancelResponse = await PostSigned<OrderRequest, OrderAmendResponse>(
                "/v5/order/cancel",
                cancelRequest,
                credentials,
                cancellationToken);

            if (cancelResponse.RetCode != 0)
            {
                var cancelError = $"Разворот заявки прерван: отмена условия не удалась, RetCode {cancelResponse.RetCode}: {cancelResponse.RetMsg ?? "нет"}";
                Logger.LogWarning("[{MarketType}] {Message}", MarketTypeLabel, cancelError);
                return OrderModifyResult.Failed(cancelError, cancelResponse.RetCode);
            }

            Logger.LogInformation("[{MarketType}] Условие отменено, выставляем новое: TriggerPrice={TriggerPrice}, TriggerDirection={TriggerDirection}",
                MarketTypeLabel, newPrice, triggerDirection);

            // Builds a 19-character id ("stop-" plus 14 hex chars), unlike the 16-character ids
            // made in Execute; it keeps "take-" when the original orderLinkId had it, otherwise "stop-".
            var newOrderLinkId = (clientOrderId?.StartsWith("take-", StringComparison.Ordinal) == true ? "take-" : "stop-") + Guid.NewGuid().ToString("N")[..14];
            // The side comes from the caller's argument, not from the order that was read.
            var sideValue = GetSide(side);
            // Truncating to the quantity's own scale keeps its value unchanged; FormatDecimal then
            // drops trailing zeros, e.g. 2.500m is sent as "2.5".
            var formattedQuantity = FormatDecimal(TruncateDecimal(quantity, GetDecimalPlaces(quantity)));
            var triggerPrice = FormatDecimal(newPrice);

            // A Limit condition stays Limit at its own price, and a reduce-only one stays reduce-only.
            var isLimit = original.OrderType == "Limit";
            // TimeInForce stays null even for a Limit condition, the original price string is
            // reused without reformatting, and TriggerBy is fixed to "LastPrice".
            var createRequest = new CreateOrderRequest
            {
                Category = category,
                Symbol = symbol,
                Side = sideValue,
                OrderType = isLimit ? "Limit" : "Market",
                Qty = formattedQuantity,
                Price = isLimit ? original.Price : null,
                TimeInForce = null,
                TriggerPrice = triggerPrice,
                TriggerBy = "LastPrice",
                TriggerDirection = triggerDirection,
                OrderLinkId = newOrderLinkId,
                ReduceOnly = original.ReduceOnly == true ? true : null,
                OrderFilter = category == "linear" ? "StopOrder" : null,
                PositionIdx = null
            };

            var createResponse = await PostSigned<CreateOrderRequest, OrderCancelResponse>(
                "/v5/order/create",
                createRequest,
                credentials,
                cancellationToken);

            // Receipt time of the create response; the failure and success results below both
            // carry it.
            var timestamp = DateTimeOffset.UtcNow;

            if (createResponse.RetCode != 0)
            {
                var createError = $"Разворот заявки: не удалось переустановить заявку (RetCode {createResponse.RetCode}: {createResponse.RetMsg ?? "нет"}) — есть риск рассинхронизации: условие отменено, на бирже новой заявки нет";
                Logger.LogWarning("[{MarketType}] {Message}", MarketTypeLabel, createError);

                return OrderModifyResult.Failed(createError, createResponse.RetCode, timestamp);
            }

            // The ids returned belong to the new order, so they differ from the orderId and
            // clientOrderId the caller passed in.
            var newOrderId = createResponse.Result?.OrderId;
            var newOrderIdLong = ParseOrderId(newOrderId);
            var newOrderLinkIdResolved = createResponse.Result?.OrderLinkId ?? newOrderLinkId;

            Logger.LogInformation("[{MarketType}] Заявка успешно развёрнута: OrderId: {OrderId}, OrderLinkId: {OrderLinkId}",
                MarketTypeLabel, newOrderId, newOrderLinkIdResolved);

            return OrderModifyResult.Succeeded(newOrderIdLong, newOrderLinkIdResolved, timestamp);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "[{MarketType}] Критическая ошибка во время разворота заявки", MarketTypeLabel);
            // An exception here may arrive after the cancel succeeded, so the message asks to
            // check the order's state on the exchange.
            return OrderModifyResult.Failed("Разворот заявки завершилась ошибкой: " + exception.Message + ". Проверьте состояние заявки на бирже");
        }
    }

    /// <summary>
    /// Returns 1 when the new price is above the mid price and 2 otherwise, including when equal.
    /// The mid is the average of best bid and ask, or the single side available; with neither side
    /// it returns null. Example: bid 100 and ask 102 give mid 101, so 105 yields 1 and 101 yields
    /// 2.
    /// </summary>
    private int? DefineCorrectTriggerDirection(string symbol, decimal newPrice)
    {
        var (bestBid, bestAsk) = orderBookStateProvider.GetBestPrices(symbol);
        decimal? midPrice = bestBid.HasValue && bestAsk.HasValue ? (bestBid.Value + bestAsk.Value) / 2
            : bestBid ?? bestAsk;
        if (!midPrice.HasValue)
            return null;

        return newPrice > midPrice.Value ? 1 : 2;
    }

    /// <summary>
    /// Checks run in this order and the first failure is returned: symbol, positive quantity,
    /// positive price for types other than Market, StopLoss and TakeProfit, positive StopPrice for
    /// all four stop types, then supported type. An unsupported type with a non-positive price is
    /// therefore reported as a price error.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        if (string.IsNullOrWhiteSpace(intent.Instrument.Symbol.Value))
        {
            return (false, "Symbol is required");
        }

        if (intent.Quantity.Value <= 0)
        {
            return (false, "Quantity must be positive");
        }

        // Для рыночных ордеров цена не указывается
        if (intent.Type != OrderType.Market && intent.Type != OrderType.StopLoss && intent.Type != OrderType.TakeProfit)
        {
            if (intent.Price.Value <= 0)
            {
                return (false, "Price must be positive for non-market orders");
            }
        }

        if (intent.Type == OrderType.StopLoss || intent.Type == OrderType.TakeProfit || (intent.Type == OrderType.StopLossLimit || intent.Type == OrderType.TakeProfitLimit))
        {
            if (!intent.StopPrice.HasValue || intent.StopPrice.Value <= 0)
            {
                return (false, "StopPrice is required for stop orders");
            }
        }

        if (!IsSupportedOrderType(intent.Type))
        {
            return (false, $"Order type {intent.Type} is not supported yet");
        }

        return (true, null);
    }

    /// <summary>
    /// Lists exactly the six types GetOrderType maps, so Validate rejects any other type before
    /// Execute could reach the throwing default branch.
    /// </summary>
    private bool IsSupportedOrderType(OrderType type) => type switch
    {
        OrderType.Limit => true,
        OrderType.Market => true,
        OrderType.StopLoss => true,
        OrderType.StopLossLimit => true,
        OrderType.TakeProfit => true,
        OrderType.TakeProfitLimit => true,
        _ => false
    };

    /// <summary>
    /// Определяет Bybit triggerDirection для stop-ордеров (1 = рост цены, 2 = падение цены).
    /// SL срабатывает для buy при росте цены, для sell при падении.
    /// TP срабатывает для buy при падении цены, для sell при росте.
    /// </summary>
    private static int GetTriggerDirection(OrderIntent intent)
    {
        if (intent.Type == OrderType.StopLoss || intent.Type == OrderType.StopLossLimit)
        {
            return intent.Side == OrderSide.Sell ? 2 : 1;
        }

        return intent.Side == OrderSide.Sell ? 1 : 2;
    }

    /// <summary>
    /// Mirrors the stop-loss branch of the intent overload: Sell gives 2, Buy gives 1.
    /// </summary>
    private static int GetTriggerDirection(OrderSide side)
    {
        return side == OrderSide.Sell ? 2 : 1;
    }

    /// <summary>
    /// Conversion OrderSide в Bybit string representation.
    /// </summary>
    private static string GetSide(OrderSide side) => side switch
    {
        OrderSide.Sell => "Sell",
        OrderSide.Buy => "Buy",
        _ => throw new ArgumentException($"Unknown order side: {side}")
    };

    /// <summary>
    /// Conversion OrderType в Bybit string representation.
    /// </summary>
    private static string GetOrderType(OrderType type) => type switch
    {
        OrderType.Limit => "Limit",
        OrderType.Market => "Market",
        OrderType.StopLoss => "Market",  // Bybit API v5: условный ордер Market с triggerPrice
        OrderType.TakeProfit => "Market", // Bybit API v5: условный ордер Market с triggerPrice
        OrderType.StopLossLimit => "Limit",    // условный ордер Limit с triggerPrice
        OrderType.TakeProfitLimit => "Limit",   // условный ордер Limit с triggerPrice
        _ => throw new ArgumentException($"Unknown order type: {type}")
    };

    /// <summary>
    /// Conversion TimeInForce в Bybit string representation.
    /// </summary>
    private static string GetTimeInForce(TimeInForce timeInForce) => timeInForce switch
    {
        TimeInForce.GTC => "GTC",
        TimeInForce.IOC => "IOC",
        TimeInForce.FOK => "FOK",
        _ => "GTC"
    };

    /// <summary>
    /// Reads the scale byte from bits 16–23 of the decimal's flags word, so stored trailing zeros
    /// count: 1.500m gives 3 and 2m gives 0.
    /// </summary>
    private static int GetDecimalPlaces(decimal value)
    {
        return (decimal.GetBits(value)[3] >> 16) & 127;
    }

    /// <summary>
    /// Used for quantity, limit price and trigger price in every outgoing request.
    /// </summary>
    private static string FormatDecimal(decimal value)
    {
        // The invariant culture prints all significant digits with a dot separator, no trailing
        // zeros and no exponent, e.g. 0.0100m becomes "0.01" and 0.0000012m "0.0000012".
        return value.ToString("0.############################", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Truncates toward zero and never rounds: 1.23456 with 3 places gives 1.234 and -1.23456 gives
    /// -1.234. More than 28 places would make the cast of Math.Pow's result to decimal throw
    /// OverflowException, which Execute's try block turns into a failure.
    /// </summary>
    private static decimal TruncateDecimal(decimal value, int decimalPlaces)
    {
        if (decimalPlaces <= 0)
        {
            return Math.Truncate(value);
        }

        var multiplier = (decimal)Math.Pow(10, decimalPlaces);
        return Math.Truncate(value * multiplier) / multiplier;
    }

    /// <summary>
    /// Преобразует строковый OrderId Bybit в long.
    /// Bybit возвращает OrderId как String в результате.
    /// </summary>
    private static long ParseOrderId(string? raw)
    {
        // Bybit order ids arrive as strings; the conversion to long, including how a null id is
        // handled, is left entirely to SymbolIdHasher.ParseSymbolId.
        return SymbolIdHasher.ParseSymbolId(raw);
    }
}
