/*
 * Places, cancels and moves orders on BingX perpetual USDT-margined swaps, using signed HTTP calls
 * inherited from BingXAuthenticatedHttpService. Execute validates the intent, loads the stored
 * BingX credentials and, through the position-mode cache, switches a hedge-mode account to
 * one-way. It then sends either a market/limit order or a trigger order, always with positionSide
 * BOTH. Cancel deletes an order by exchange id or client id and counts an already missing order as
 * success. Modify reads the live order, moves its unfilled remainder with one cancelReplace call
 * and re-places the old order if the cancel went through but the replace failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;
using TradeSystem.Services.BingX.UsdtFutures.Trading.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.Trading;

/// <summary>
/// Сервис исполнения ордеров BingX Perpetual Swap (USDT-M Futures).
/// Использует POST/openApi/swap/v2/trade/order endpoint.
/// </summary>
public sealed class BingXUsdtFuturesOrderExecutionService : BingXAuthenticatedHttpService, IOrderExecutionService
{
    private const string OrderEndpoint = "/openApi/swap/v2/trade/order";
    private const string OpenOrderEndpoint = "/openApi/swap/v2/trade/openOrder";
    private const string CancelReplaceEndpoint = "/openApi/swap/v1/trade/cancelReplace";
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Consulted before every Execute; a hedge-mode rejection from the exchange invalidates it so
    /// that the next refresh reads the mode again.
    /// </summary>
    private readonly BingXPositionModeCache _positionModeCache;

    protected override string MarketTypeLabel => "Swap";

    public string ExchangeId => "BingX";

    public MarketType MarketType => MarketType.Futures;

    public BingXUsdtFuturesOrderExecutionService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        BingXPositionModeCache positionModeCache,
        ILogger<BingXUsdtFuturesOrderExecutionService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _positionModeCache = positionModeCache;
    }

    /// <summary>
    /// Checks are ordered, and the first failing one returns its error key; for example, a Limit
    /// intent with quantity 0 and price 0 reports VolumeZero, not PriceZero.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
            return (false, "Trading.Error.SymbolMissing");
        // Support is decided by enum position, not by a list, so reordering or inserting OrderType
        // members changes which types pass here.
        if (!IsSupportedOrderType(intent.Type))
            return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported", intent.Type, "BingX Futures"));
        if (intent.Quantity.Value <= 0)
            return (false, "Trading.Error.VolumeZero");
        // Only these four types carry their own limit price; Market and the market-style triggers
        // may have price 0.
        if (intent.Type is OrderType.Limit or OrderType.TakeProfitLimit or OrderType.StopLossLimit or OrderType.LimitMaker)
        {
            if (intent.Price.Value <= 0)
                return (false, "Trading.Error.PriceZero");
        }

        if (IsConditionalOrderType(intent.Type))
        {
            // The trigger falls back to Price when StopPrice is null, so a StopLoss with StopPrice
            // null and Price 105 triggers at 105; ExecuteConditional uses the same fallback.
            var triggerPrice = intent.StopPrice ?? intent.Price.Value;
            if (triggerPrice <= 0)
                return (false, "Trading.Error.TriggerPriceZero");
        }

        return (true, null);
    }

    private static bool IsSupportedOrderType(OrderType type) =>
        type is >= OrderType.Limit and <= OrderType.LimitMaker;

    private static bool IsConditionalOrderType(OrderType type) =>
        type is OrderType.TakeProfit or OrderType.TakeProfitLimit
            or OrderType.StopLoss or OrderType.StopLossLimit;

    /// <summary>
    /// Validation and credential failures return before any network call; after that, exchange and
    /// transport exceptions are caught and returned as failed results, so callers never see an
    /// exception from here.
    /// </summary>
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        var symbol = intent.Instrument.Symbol.Value;

        Logger.LogInformation(
            "[Service] [BingX] [Swap] [Trading] Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} Stop={Stop} Source={Source}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value, intent.StopPrice, intent.Source);

        var (valid, validationError) = Validate(intent);
        if (!valid)
            return OrderExecutionResult.Failed(validationError ?? "Validation failed");

        var credentials = await _credentialStorage.Get("BingX");
        if (credentials is not { IsValid: true })
            return OrderExecutionResult.Failed("BingX credentials не найдены или невалидны. Настройте API ключи.");

        try
        {
            // Every order goes out as positionSide BOTH, which needs one-way mode, so a confirmed
            // hedge account is switched before sending and the order is refused if the switch
            // fails.
            await _positionModeCache.RefreshIfStaleAsync(cancellationToken);
            if (_positionModeCache.IsHedgeConfirmed)
            {
                var (modeOk, modeError) = await _positionModeCache.TryChangeToOneWayAsync(cancellationToken);
                if (!modeOk)
                    return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.HedgeModeSwitchFailed", "BingX", modeError!));
            }

            if (IsConditionalOrderType(intent.Type))
                return await ExecuteConditional(intent, symbol, credentials, cancellationToken);

            return await ExecuteRegular(intent, symbol, credentials, cancellationToken);
        }
        catch (BingXApiException apiEx)
        {
            Logger.LogWarning("[Service] [BingX] [Swap] [Trading] Ордер отклонён биржей: code={Code}, msg={Msg}",
                apiEx.ErrorCode, apiEx.Message);

            // Invalidating the cache after a hedge-related rejection makes the next
            // RefreshIfStaleAsync re-read the account mode instead of trusting the cached one.
            if (IsHedgeRejection(apiEx))
                _positionModeCache.Invalidate();

            // A non-numeric exchange code leaves exchangeCode at 0; the result still carries the
            // message from FriendlyError.
            int.TryParse(apiEx.ErrorCode, out var exchangeCode);
            return OrderExecutionResult.Failed(FriendlyError(apiEx), errorCode: exchangeCode, responseTimestamp: DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Service] [BingX] [Swap] [Trading] Ошибка выставления ордера");
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", ex.Message));
        }
    }

    /// <summary>
    /// Handles every non-conditional type: Market goes out as MARKET and every other type as LIMIT.
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteRegular(
        OrderIntent intent, string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Truncation can turn a tiny positive quantity into zero, for example 0.0004 at precision
        // 3, which fails here even though Validate accepted it.
        var quantity = TruncateToStepSize(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
        if (quantity <= 0)
            return OrderExecutionResult.Failed("Trading.Error.VolumeTooSmall");

        var isMarket = intent.Type == OrderType.Market;
        // The generated id is sent to the exchange and also passed to ParseOrderResult as the last
        // fallback if the response echoes no client id.
        var clientOrderId = GenerateClientOrderId();

        var parameters = new Dictionary<string, string>
        {
            ["symbol"] = symbol,
            ["side"] = ConvertSide(intent.Side),
            // One-way mode: BingX требует явный positionSide.
            ["positionSide"] = "BOTH",
            ["type"] = isMarket ? "MARKET" : "LIMIT",
            ["quantity"] = FormatDecimal(quantity),
            ["clientOrderId"] = clientOrderId
        };

        if (!isMarket)
        {
            parameters["price"] = FormatDecimal(intent.Price.Value);
            // LimitMaker always maps to PostOnly, whatever TimeInForce the intent carries; other
            // limit types use the converted TimeInForce.
            parameters["timeInForce"] = intent.Type == OrderType.LimitMaker
                ? "PostOnly"
                : ConvertTimeInForce(intent.TimeInForce);
        }

        if (intent.ReduceOnly)
            parameters["reduceOnly"] = "true";

        var response = await PostSigned<BingXUsdtFuturesOrderEnvelope>(OrderEndpoint, parameters, credentials, cancellationToken);

        return ParseOrderResult(response.Data, clientOrderId);
    }

    /// <summary>
    /// Has two branches: algorithm-sourced market TP/SL become whole-position stops, and every
    /// other conditional type becomes a TRIGGER_MARKET or TRIGGER_LIMIT order for the truncated
    /// quantity.
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteConditional(
        OrderIntent intent, string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var triggerPrice = intent.StopPrice ?? intent.Price.Value;

        // Стоп позиции (SL/TP, Source == Algorithm): закрываем ВСЮ позицию через closePosition="true".
        // Если биржа отвергает такой стоп с кодом 109400 — fallback на стоп фиксированного
        // объёма с reduceOnly=true, чтобы стоп не мог открыть встречную позицию.
        if (intent.Source == OrderIntentSource.Algorithm &&
            intent.Type is OrderType.TakeProfit or OrderType.StopLoss)
        {
            // Only TakeProfit and StopLoss reach here, so anything not TakeProfit is a stop-loss.
            var conditionalType = intent.Type == OrderType.TakeProfit
                ? "TAKE_PROFIT_MARKET"
                : "STOP_MARKET";

            // closePosition carries no quantity, and the intent's ReduceOnly flag is not consulted
            // in this branch.
            var closePositionParams = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = ConvertSide(intent.Side),
                ["positionSide"] = "BOTH",
                ["type"] = conditionalType,
                ["stopPrice"] = FormatDecimal(triggerPrice),
                ["closePosition"] = "true"
            };
            try
            {
                var closePositionResponse = await PostSigned<BingXUsdtFuturesOrderEnvelope>(OrderEndpoint, closePositionParams, credentials, cancellationToken);
                return ParseOrderResult(closePositionResponse.Data, string.Empty);
            }
            catch (BingXApiException ex) when (ex.ErrorCode == "109400")
            {
                Logger.LogWarning(
                    "[Service] [BingX] [Swap] [Trading] closePosition-стоп отклонён ({Msg}) — fallback на стоп фиксированного объёма (reduceOnly)",
                    ex.Message);

                // The fallback sizes the stop from the intent quantity, so it covers only that
                // amount, not whatever the position holds at trigger time.
                var fallbackQty = TruncateToStepSize(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
                if (fallbackQty <= 0)
                    return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.StopFallbackImpossible", ex.Message));

                var fallbackParams = new Dictionary<string, string>
                {
                    ["symbol"] = symbol,
                    ["side"] = ConvertSide(intent.Side),
                    ["positionSide"] = "BOTH",
                    ["type"] = conditionalType,
                    ["stopPrice"] = FormatDecimal(triggerPrice),
                    ["quantity"] = FormatDecimal(fallbackQty),
                    ["reduceOnly"] = "true"
                };
                // An exception from this second request is not caught here and reaches Execute's
                // handlers like a first-attempt failure.
                var fallbackResponse = await PostSigned<BingXUsdtFuturesOrderEnvelope>(OrderEndpoint, fallbackParams, credentials, cancellationToken);
                return ParseOrderResult(fallbackResponse.Data, string.Empty);
            }
        }

        // Reached by the limit trigger types, and by TakeProfit/StopLoss whose Source is not
        // Algorithm, which are sent as TRIGGER_MARKET.
        var quantity = TruncateToStepSize(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
        if (quantity <= 0)
            return OrderExecutionResult.Failed("Trading.Error.VolumeTooSmall");

        var isLimit = intent.Type is OrderType.TakeProfitLimit or OrderType.StopLossLimit;
        var marketType = isLimit ? "TRIGGER_LIMIT" : "TRIGGER_MARKET";

        var parameters = new Dictionary<string, string>
        {
            ["symbol"] = symbol,
            ["side"] = ConvertSide(intent.Side),
            ["positionSide"] = "BOTH",
            ["type"] = marketType,
            ["quantity"] = FormatDecimal(quantity),
            ["stopPrice"] = FormatDecimal(triggerPrice)
        };

        if (isLimit)
            parameters["price"] = FormatDecimal(intent.Price.Value);

        if (intent.ReduceOnly)
            parameters["reduceOnly"] = "true";

        var response = await PostSigned<BingXUsdtFuturesOrderEnvelope>(OrderEndpoint, parameters, credentials, cancellationToken);
        // No client id is generated for conditional orders, so the result's client id comes only
        // from the response or is empty.
        return ParseOrderResult(response.Data, string.Empty);
    }

    /// <summary>
    /// Accepts both response shapes: ids nested under Order or placed at the top level of the data,
    /// with the nested value taking precedence.
    /// </summary>
    private static OrderExecutionResult ParseOrderResult(BingXUsdtFuturesOrderEnvelope? data, string requestedClientOrderId)
    {
        var timestamp = DateTimeOffset.UtcNow;
        // A missing or non-positive orderId counts as failure even when the HTTP call succeeded.
        var orderId = data?.Order?.OrderId ?? data?.OrderId ?? 0L;
        if (orderId <= 0)
            return OrderExecutionResult.Failed("Пустой ответ от биржи (нет orderId)", responseTimestamp: timestamp);

        var clientOrderId = data?.Order?.ClientOrderId
                            ?? data?.Order?.ClientOrderIdAlt
                            ?? data?.ClientOrderId
                            ?? requestedClientOrderId;
        // Status defaults to NEW when the exchange omits it.
        var status = data?.Order?.Status ?? data?.Status ?? "NEW";

        return OrderExecutionResult.Succeeded(orderId, clientOrderId, status, 0, timestamp);
    }

    /// <summary>
    /// Needs a symbol and at least one of orderId or clientOrderId; a positive orderId is preferred
    /// over the client id.
    /// </summary>
    public async Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderCancelResult.Failed("Trading.Error.SymbolMissing");

        if (orderId is null && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed("Trading.Error.OrderIdMissing");

        var credentials = await _credentialStorage.Get("BingX");
        if (credentials is not { IsValid: true })
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", "BingX"));

        try
        {
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol
            };

            if (orderId is { } id && id > 0)
                parameters["orderId"] = id.ToString(CultureInfo.InvariantCulture);
            else
                parameters["clientOrderId"] = clientOrderId!;

            var response = await DeleteSigned<BingXUsdtFuturesOrderEnvelope>(OrderEndpoint, parameters, credentials, cancellationToken);

            // Returned ids prefer the exchange's echo and fall back to the values the caller
            // passed, then to 0 or an empty string.
            var resultOrderId = response.Data?.Order?.OrderId ?? response.Data?.OrderId ?? orderId ?? 0;
            var resultClientOrderId = response.Data?.Order?.ClientOrderId ?? response.Data?.ClientOrderId ?? clientOrderId ?? string.Empty;

            Logger.LogInformation("[Service] [BingX] [Swap] [Trading] Ордер отменён: {Symbol} OrderId={OrderId}", symbol, resultOrderId);

            return OrderCancelResult.Succeeded(resultOrderId, resultClientOrderId, DateTimeOffset.UtcNow);
        }
        catch (BingXApiException apiEx)
        {
            // BingX отвергает отмену уже снятого/исполненного ордера с сообщением
            // "... not exist" — это не ошибка отмены, а свершившийся факт.
            // С точки зрения контракта Cancel операция привела к желаемому
            // состоянию (ордера нет), поэтому результат — успех.
            if (apiEx.Message.Contains("not exist", StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogInformation(
                    "[Service] [BingX] [Swap] [Trading] Отмена: ордер уже не существует (снят биржей/исполнен): {Symbol} OrderId={OrderId}",
                    symbol, orderId);
                return OrderCancelResult.Succeeded(
                    orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }

            Logger.LogWarning("[Service] [BingX] [Swap] [Trading] Отмена отклонена: code={Code}, msg={Msg}",
                apiEx.ErrorCode, apiEx.Message);

            // Non-numeric exchange codes leave exchangeCode at 0, and the raw exchange message
            // becomes the error.
            int.TryParse(apiEx.ErrorCode, out var exchangeCode);
            return OrderCancelResult.Failed(apiEx.Message, errorCode: exchangeCode, responseTimestamp: DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Service] [BingX] [Swap] [Trading] Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CancelFailed", ex.Message));
        }
    }

    /// <summary>
    /// Only a positive orderId is accepted, and clientOrderId is not used to find the order; the
    /// quantity argument is not used either, since the moved size comes from the live order.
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
        if (string.IsNullOrEmpty(symbol))
            return OrderModifyResult.Failed("Trading.Error.SymbolMissing");

        if (orderId is not { } id || id <= 0)
            return OrderModifyResult.Failed("Trading.Error.OrderIdMissing");

        if (newPrice <= 0)
            return OrderModifyResult.Failed("Trading.Error.PriceZero");

        // Позиционные SL/TP (closePosition-стопы) переносятся через cancel + place:
        // cancelReplace не поддерживает closePosition-параметры.
        if (kind is ActiveOrderKind.StopLoss or ActiveOrderKind.TakeProfit)
            return OrderModifyResult.Failed(
                "Modify позиционных SL/TP не поддерживается на BingX Futures (перенос линии — через cancel+place в StopTakeUseCase)");

        // Any kind besides Regular and PendingStop is refused with ModifyUnsupported.
        if (kind is not (ActiveOrderKind.Regular or ActiveOrderKind.PendingStop))
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyUnsupported", kind));

        var credentials = await _credentialStorage.Get("BingX");
        if (credentials is not { IsValid: true })
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", "BingX"));

        try
        {
            // The order must exist and be active; QueryOpenOrder returns a null order with a
            // reason otherwise.
            var (current, queryError) = await QueryOpenOrder(symbol, id, credentials, cancellationToken);
            if (current is null)
                return OrderModifyResult.Failed(queryError ?? "Trading.Error.OrderNotFound");

            // Остаток = полный объём ордера − исполненное; переносится только остаток.
            var origQty = ParseDecimal(current.OrigQty);
            var executedQty = ParseDecimal(current.ExecutedQty);
            // For example, OrigQty 1.5 and ExecutedQty 0.4 give 0.9 to move; unparsable fields
            // read as 0, so a missing OrigQty yields 0 and the move is refused.
            var remainingQty = Math.Max(0m, origQty - executedQty);
            if (remainingQty <= 0)
                return OrderModifyResult.Failed("Ордер уже исполнен — переносить нечего");

            // A missing type is assumed LIMIT; upper-casing lets the string comparisons below
            // match regardless of case.
            var currentType = current.Type?.ToUpperInvariant() ?? "LIMIT";

            // STOP_ON_FAILURE sends the cancel and new order as one exchange call; the remainder
            // is used as-is, without step truncation.
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["cancelOrderId"] = id.ToString(CultureInfo.InvariantCulture),
                ["cancelReplaceMode"] = "STOP_ON_FAILURE",
                ["side"] = ConvertSide(side),
                // positionSide=BOTH — как и в Execute.
                ["positionSide"] = "BOTH",
                ["quantity"] = FormatDecimal(remainingQty)
            };

            if (kind == ActiveOrderKind.PendingStop)
            {
                // Перенос триггера: тип ордера сохраняется, stopPrice — новая цена;
                // для лимитных триггерных типов новая цена ставится и в price.
                parameters["type"] = currentType;
                parameters["stopPrice"] = FormatDecimal(newPrice);
                // STOP, TAKE_PROFIT and TRIGGER_LIMIT carry a limit price too, so it is set to the
                // new trigger price; market-style triggers get only stopPrice.
                if (currentType is "STOP" or "TAKE_PROFIT" or "TRIGGER_LIMIT")
                    parameters["price"] = FormatDecimal(newPrice);
            }
            else
            {
                // Перенос лимитного ордера — тип остаётся LIMIT, меняется только цена.
                parameters["type"] = "LIMIT";
                parameters["price"] = FormatDecimal(newPrice);
                // A moved regular order is always re-placed as GTC, whatever time-in-force it had
                // before.
                parameters["timeInForce"] = "GTC";
            }

            // A reduce-only order stays reduce-only when moved, so it cannot open the opposite
            // position.
            if (string.Equals(current.ReduceOnly, "true", StringComparison.OrdinalIgnoreCase))
                parameters["reduceOnly"] = "true";

            var response = await PostSigned<BingXUsdtFuturesCancelReplaceResponseDto>(
                CancelReplaceEndpoint, parameters, credentials, cancellationToken);

            // The new id comes from NewOrderId when positive, else from NewOrderResponse.OrderId,
            // else 0; a null Data makes the lifted comparison false.
            var newOrderId = response.Data?.NewOrderId > 0
                ? response.Data.NewOrderId
                : response.Data?.NewOrderResponse?.OrderId ?? 0L;

            // isReplaceSuccess — результат всей операции cancel + replace.
            if (response.Data is { IsReplaceSuccess: false } brDto)
            {
                var replaceError = brDto.ReplaceMsg ?? brDto.NewOrderResult ?? "unknown";
                Logger.LogWarning(
                    "[Service] [BingX] [Swap] [Trading] cancelReplace: cancel={Cancel}, replace fail ({Msg}) — восстанавливаем ордер на старом месте",
                    brDto.CancelResult, replaceError);
                // Замена не удалась: если старый ордер был снят, восстанавливаем его
                // по старой цене/объёму/стопу до возврата ошибки.
                if (string.Equals(brDto.CancelResult, "true", StringComparison.OrdinalIgnoreCase))
                    await TryRestoreOrder(symbol, side, current, currentType, remainingQty, credentials, cancellationToken);
                // The result is a failure whether or not the restore worked; restore problems show
                // only in the log.
                return OrderModifyResult.Failed(
                    TradingError.Key("Trading.Error.ModifyRejected", replaceError));
            }

            // A missing new id after a non-failed replace is still a failure, since the caller
            // could not track the order.
            if (newOrderId <= 0)
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "cancelReplace"));

            Logger.LogInformation(
                "[Service] [BingX] [Swap] [Trading] Ордер перенесён: {Symbol} {OldId} → {NewId}, Price={Price}, Qty={Qty}",
                symbol, id, newOrderId, newPrice, remainingQty);
            return OrderModifyResult.Succeeded(
                newOrderId, response.Data?.NewOrderResponse?.ClientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
        }
        catch (BingXApiException apiEx)
        {
            Logger.LogWarning("[Service] [BingX] [Swap] [Trading] Modify отклонён: code={Code}, msg={Msg}",
                apiEx.ErrorCode, apiEx.Message);
            int.TryParse(apiEx.ErrorCode, out var exchangeCode);
            return OrderModifyResult.Failed(apiEx.Message, errorCode: exchangeCode, responseTimestamp: DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Service] [BingX] [Swap] [Trading] Ошибка Modify");
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyFailed", ex.Message));
        }
    }

    /// <summary>
    /// Re-places the old order from the live snapshot taken before cancelReplace, using the
    /// remaining quantity, original type, stop, price and reduce-only flag. It swallows every
    /// exception and only logs it, so Modify's result never depends on it.
    /// </summary>
    private async Task TryRestoreOrder(
        string symbol,
        OrderSide side,
        BingXUsdtFuturesOrderResponseDto current,
        string currentType,
        decimal remainingQty,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = ConvertSide(side),
                ["positionSide"] = "BOTH",
                ["type"] = currentType,
                ["quantity"] = FormatDecimal(remainingQty)
            };

            var origPrice = ParseDecimal(current.Price);
            var origStop = ParseDecimal(current.StopPrice);
            // ParseDecimal returns 0 for a missing field, so the stop and price are sent only when
            // the snapshot actually had positive values.
            if (origStop > 0)
                parameters["stopPrice"] = FormatDecimal(origStop);
            // The `or` patterns bind inside `is`, so this reads as a positive price and a type
            // among the four listed.
            if (origPrice > 0 && currentType is "LIMIT" or "STOP" or "TAKE_PROFIT" or "TRIGGER_LIMIT")
                parameters["price"] = FormatDecimal(origPrice);
            if (currentType == "LIMIT")
                parameters["timeInForce"] = "GTC";
            if (string.Equals(current.ReduceOnly, "true", StringComparison.OrdinalIgnoreCase))
                parameters["reduceOnly"] = "true";

            var response = await PostSigned<BingXUsdtFuturesOrderEnvelope>(
                OrderEndpoint, parameters, credentials, cancellationToken);

            // The new id is only logged; the caller receives no reference to the restored order.
            var newOrderId = response.Data?.Order?.OrderId ?? response.Data?.OrderId ?? 0L;
            Logger.LogInformation(
                "[Service] [BingX] [Swap] [Trading] Ордер восстановлен после неудачного переноса: {Symbol} OrderId={OrderId}, Price={Price}, Stop={Stop}, Qty={Qty}",
                symbol, newOrderId, origPrice, origStop, remainingQty);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex,
                "[Service] [BingX] [Swap] [Trading] НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol} — ордер потерян, требуется ручная постановка",
                symbol);
        }
    }

    /// <summary>
    /// Состояние ордера по биржевому orderId.
    /// </summary>
    /// <returns>Ордер с OrigQty/ExecutedQty — для расчёта переносимого остатка; null — ордер недоступен
    /// (исполнен/отменён/не найден) → Modify отказывает с причиной.
    /// </returns>
    private async Task<(BingXUsdtFuturesOrderResponseDto? Order, string? Error)> QueryOpenOrder(
        string symbol, long orderId, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // Reads the order through the same path used to place and cancel, but as a signed GET
            // filtered by orderId.
            var response = await GetSigned<BingXUsdtFuturesOrderEnvelope>(
                OrderEndpoint,
                new Dictionary<string, string>
                {
                    ["symbol"] = symbol,
                    ["orderId"] = orderId.ToString(CultureInfo.InvariantCulture)
                },
                credentials,
                cancellationToken);
            var o = response.Data?.Order;
            // A null Type is treated like a missing order, because Modify needs the type to
            // rebuild the order.
            if (o is null || o.Type is null)
                return (null, "Trading.Error.OrderNotFound");
            // Перенос осмыслен только для активного ордера: NEW/PENDING/WORKING —
            // лимит/стоп ждёт исполнения; PARTIALLY_FILLED — переносится остаток.
            var status = o.Status?.ToUpperInvariant() ?? string.Empty;
            // An empty status, meaning the exchange sent none, is accepted as active; FILLED,
            // CANCELED or any other value is refused with that status in the error key.
            if (status is not ("NEW" or "PENDING" or "WORKING" or "PARTIALLY_FILLED" or ""))
                return (null, TradingError.Key("Trading.Error.OrderNotActive", status));
            return (o, null);
        }
        catch (BingXApiException ex)
        {
            // Only exchange API errors are turned into a reason here; other exceptions propagate
            // to Modify's catch.
            return (null, ex.Message);
        }
    }

    /// <summary>Признак отказа BingX из-за hedge-режима (по тексту сообщения).</summary>
    private static bool IsHedgeRejection(BingXApiException ex) =>
        ex.Message.Contains("Hedge mode", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("PositionSide", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hedge-mode rejections are replaced by a localized retry key, since the cache was just
    /// invalidated; other messages pass through unchanged.
    /// </summary>
    private static string FriendlyError(BingXApiException ex) =>
        IsHedgeRejection(ex)
            ? TradingError.Key("Trading.Error.HedgeModeRetry", "BingX")
            : ex.Message;

    /// <summary>
    /// Every side that is not Sell is sent as BUY.
    /// </summary>
    private static string ConvertSide(OrderSide side) => side == OrderSide.Sell ? "SELL" : "BUY";

    /// <summary>
    /// GTX maps to BingX's PostOnly, and any value not listed, GTC included, becomes GTC.
    /// </summary>
    private static string ConvertTimeInForce(TimeInForce tif) => tif switch
    {
        TimeInForce.IOC => "IOC",
        TimeInForce.FOK => "FOK",
        TimeInForce.GTX => "PostOnly",
        _ => "GTC"
    };

    /// <summary>
    /// BingX требует clientOrderId — генерируем GUID 32-hex (совместимо с [RegularExpression("\\w{1,32}")]).
    /// </summary>
    private static string GenerateClientOrderId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Округляет количество вниз до ближайшего шага лота (quantityPrecision знаков после запятой).
    /// </summary>
    private static decimal TruncateToStepSize(decimal value, int precision)
    {
        // Zero or negative precision keeps only the integer part, so 7.9 becomes 7.
        if (precision <= 0)
            return Math.Truncate(value);

        // For example, value 2.987 with precision 2: factor 100, 298.7 truncates to 298, result
        // 2.98; truncation goes toward zero.
        var factor = (decimal)Math.Pow(10, precision);
        return Math.Truncate(value * factor) / factor;
    }

    /// <summary>
    /// Форматирует decimal без научной нотации и с инвариантной культурой (BingX ожидает "0.001").
    /// </summary>
    private static string FormatDecimal(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty or unparsable input yields 0, which callers treat as an absent value.
    /// </summary>
    private static decimal ParseDecimal(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
}
