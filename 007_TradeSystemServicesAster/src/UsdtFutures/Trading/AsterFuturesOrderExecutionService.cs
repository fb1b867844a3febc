/*
 * Places, cancels and reprices USDT-M futures orders on Aster by turning an OrderIntent or an
 * order id into a parameter dictionary and sending it, signed with stored credentials, to one
 * order endpoint via POST, DELETE, GET or PUT. Execute runs Validate, loads credentials, checks
 * the cached position mode, fills type-specific parameters and hands them to Place, which parses
 * the reply into a result. Modify first reads the live order, then either amends a plain order in
 * place or, for a conditional one, deletes it and posts a replacement, rebuilding the old order
 * through TryRestore when the replacement fails. Exchange rejections become TradingError results,
 * while cancellation exceptions are rethrown. A concurrent dictionary keyed by order id keeps two
 * Modify calls on one order from overlapping.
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
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Common.Trading;

namespace TradeSystem.Services.Aster.UsdtFutures.Trading;

/// <summary>
/// USDT-M Futures <see cref="IOrderExecutionService"/>: валидация, постановка, отмена
/// и перенос ордеров через подписанные REST-запросы Aster (<c>fapi</c>).
/// Позиционные стопы — условные <c>*_MARKET</c> + <c>closePosition=true</c>,
/// лимитные SL/TP — <c>STOP</c>/<c>TAKE_PROFIT</c> (лимитный <c>price</c> + <c>stopPrice</c>).
/// Re-entrancy: переносы одного и того же ордера не перекрываются — повторный перенос отклоняется.
/// </summary>
public sealed class AsterFuturesOrderExecutionService : IOrderExecutionService
{
    /// <summary>
    /// One path serves every operation: POST places, DELETE cancels, GET queries and PUT amends, so
    /// the HTTP verb alone selects the action.
    /// </summary>
    private const string OrderPath = "/fapi/v3/order";
    /// <summary>
    /// Used both as the key for the credential lookup and as the exchange name inside error
    /// messages.
    /// </summary>
    private const string ExchangeLabel = "Aster";
    private const string Tag = "[Service] [Aster] [Futures] [Trading]";

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Consulted before each placement to refuse accounts that are not in one-way mode, and
    /// invalidated when the exchange reports a position-mode mismatch.
    /// </summary>
    private readonly AsterFuturesPositionModeCache _positionMode;
    private readonly ILogger<AsterFuturesOrderExecutionService> _logger;
    /// <summary>
    /// Order ids with a Modify currently running; only the presence of the key matters, not the
    /// byte value. TryAdd claims an id and the finally block in Modify releases it.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _modifyInFlight = new();

    public string ExchangeId => ExchangeLabel;

    public MarketType MarketType => MarketType.Futures;

    public AsterFuturesOrderExecutionService(
        AsterAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        AsterFuturesPositionModeCache positionMode,
        ILogger<AsterFuturesOrderExecutionService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _positionMode = positionMode;
        _logger = logger;
    }

    /// <inheritdoc/>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        // Checks run in a fixed order, so an intent with several problems reports only the first:
        // symbol, then quantity, then the per-type prices.
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
            return (false, TradingError.SymbolMissing);
        // Positional stops close the whole position and are sent without a quantity, so a zero
        // quantity is allowed for them.
        if (!IsPositionalStop(intent) && intent.Quantity.Value <= 0m)
            return (false, TradingError.VolumeZero);

        switch (intent.Type)
        {
            case OrderType.Market:
                break;
            case OrderType.Limit:
            case OrderType.LimitMaker:
                if (intent.Price.Value <= 0m)
                    return (false, TradingError.PriceZero);
                break;
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                // The pattern is not > 0m rejects both a null StopPrice and a zero or negative
                // one.
                if (intent.StopPrice is not > 0m)
                    return (false, TradingError.TriggerPriceZero);
                break;
            case OrderType.StopLossLimit:
            case OrderType.TakeProfitLimit:
                if (intent.StopPrice is not > 0m)
                    return (false, TradingError.TriggerPriceZero);
                if (intent.Price.Value <= 0m)
                    return (false, TradingError.PriceZero);
                break;
            default:
                // Any other order type is refused with a message naming the type and the exchange.
                return (false, TradingError.Key(TradingError.OrderTypeUnsupported, intent.Type, ExchangeLabel));
        }
        return (true, null);
    }

    /// <inheritdoc/>
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        var symbol = intent.Instrument.Symbol.Value;
        _logger.LogInformation(
            Tag + " Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} Stop={Stop} Source={Source} ReduceOnly={RO}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value,
            intent.StopPrice, intent.Source, intent.ReduceOnly);

        // Validation runs before credentials are loaded, so a malformed intent fails without
        // touching storage or the network.
        var (isValid, error) = Validate(intent);
        if (!isValid)
            return OrderExecutionResult.Failed(error ?? TradingError.Unknown);

        // Credentials are fetched from storage on every call rather than kept in the service.
        var credentials = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
            return OrderExecutionResult.Failed(TradingError.Key(TradingError.CredentialsMissing, ExchangeLabel));

        try
        {
            // Only an explicit false from the cache blocks placement; the parameters below always
            // send positionSide BOTH, which matches one-way mode.
            var hedge = await _positionMode.IsOneWayAsync(credentials, cancellationToken).ConfigureAwait(false);
            if (hedge == false)
                return OrderExecutionResult.Failed(TradingError.Key(TradingError.HedgeModeManual, ExchangeLabel));
            // The generated newClientOrderId is kept in the dictionary so Place can return it when
            // the exchange reply carries no client id.
            var p = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = AsterTradingMath.Side(intent.Side),
                ["positionSide"] = "BOTH",
                ["newClientOrderId"] = AsterOrderIds.NewClientOrderId(intent.Type, intent.Source),
                ["newOrderRespType"] = "RESULT"
            };

            // ApplyQuantity writes the quantity or returns an error; positional stops skip it
            // because closePosition takes the place of a quantity.
            var qtyError = IsPositionalStop(intent) ? null : ApplyQuantity(p, intent);
            if (qtyError is not null)
                return OrderExecutionResult.Failed(qtyError);

            // Validate has already rejected every other type, so each branch here sets p["type"].
            switch (intent.Type)
            {
                case OrderType.Limit:
                case OrderType.LimitMaker:
                    p["type"] = "LIMIT";
                    p["price"] = AsterTradingMath.FormatDecimal(intent.Price.Value);
                    p["timeInForce"] = TimeInForceOf(intent);
                    if (intent.ReduceOnly) p["reduceOnly"] = "true";
                    break;
                case OrderType.Market:
                    p["type"] = "MARKET";
                    if (intent.ReduceOnly) p["reduceOnly"] = "true";
                    break;
                case OrderType.StopLoss:
                case OrderType.TakeProfit:
                    // StopPrice is non-null here because Validate required a positive trigger for
                    // these types.
                    p["stopPrice"] = AsterTradingMath.FormatDecimal(intent.StopPrice!.Value);
                    // An algorithm stop becomes a close-position order triggered by mark price; a
                    // manual one keeps its quantity, triggers on contract price and takes its type
                    // from the book via ConditionalMarketType.
                    if (IsPositionalStop(intent))
                    {
                        p["type"] = intent.Type == OrderType.StopLoss ? "STOP_MARKET" : "TAKE_PROFIT_MARKET";
                        p["closePosition"] = "true";
                        p["workingType"] = "MARK_PRICE";
                    }
                    else
                    {
                        p["type"] = ConditionalMarketType(intent);
                        p["workingType"] = "CONTRACT_PRICE";
                        if (intent.ReduceOnly) p["reduceOnly"] = "true";
                    }
                    break;
                case OrderType.StopLossLimit:
                case OrderType.TakeProfitLimit:
                    p["type"] = intent.Type == OrderType.StopLossLimit ? "STOP" : "TAKE_PROFIT";
                    p["stopPrice"] = AsterTradingMath.FormatDecimal(intent.StopPrice!.Value);
                    p["price"] = AsterTradingMath.FormatDecimal(intent.Price.Value);
                    p["timeInForce"] = "GTC";
                    // Algorithm-sourced limit stops are always reduce-only and trigger on mark
                    // price, whatever ReduceOnly says; other sources honour the flag and use
                    // contract price.
                    p["workingType"] = intent.Source == OrderIntentSource.Algorithm ? "MARK_PRICE" : "CONTRACT_PRICE";
                    if (intent.ReduceOnly || intent.Source == OrderIntentSource.Algorithm)
                        p["reduceOnly"] = "true";
                    break;
            }
            return await Place(p, symbol, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (AsterApiException ex)
        {
            // On a position-mode mismatch the cache is invalidated before the failure is returned;
            // the exchange code travels in the result.
            _logger.LogWarning(Tag + " Ордер отклонён биржей: {Code} {Message}", ex.Code, ex.Message);
            if (AsterTradingErrors.IsPositionModeMismatch(ex))
                _positionMode.Invalidate();
            return OrderExecutionResult.Failed(
                AsterTradingErrors.ToMessage(ex, TradingError.PlaceFailed, ExchangeLabel), ex.Code,
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed result, so the caller sees
            // its own token's cancellation.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка выставления ордера");
            // Any other exception becomes a PlaceFailed result carrying its message, with no
            // exchange code.
            return OrderExecutionResult.Failed(TradingError.Key(TradingError.PlaceFailed, ex.Message));
        }
    }

    /// <summary>
    /// Позиционные стопы (<c>closePosition=true</c>) — условные <c>STOP_MARKET</c>/<c>TAKE_PROFIT_MARKET</c>.
    /// </summary>
    private static bool IsPositionalStop(OrderIntent intent) =>
        intent.Source == OrderIntentSource.Algorithm
        && intent.Type is OrderType.StopLoss or OrderType.TakeProfit;

    private static string TimeInForceOf(OrderIntent intent)
    {
        // LimitMaker always maps to GTX whatever TimeInForce holds; IOC maps to IOC and any other
        // value falls back to GTC.
        if (intent.Type == OrderType.LimitMaker || intent.TimeInForce == TimeInForce.GTX)
            return "GTX";
        return intent.TimeInForce == TimeInForce.IOC ? "IOC" : "GTC";
    }

    /// <summary>
    /// Комиссионные (TP/taker): <c>BuyStop</c> (LONG) — цена выше рынка → <c>STOP_MARKET</c>,
    /// ниже → <c>TAKE_PROFIT_MARKET</c>; для <c>SellStop</c> — наоборот. Fallback — по типу ордера.
    /// </summary>
    private static string ConditionalMarketType(OrderIntent intent)
    {
        // Without a valid best price on the relevant side, the order type alone decides:
        // StopLoss becomes STOP_MARKET, anything else becomes TAKE_PROFIT_MARKET.
        var trigger = intent.StopPrice!.Value;
        var classicalStop = intent.Type == OrderType.StopLoss;
        // Example: a Buy with trigger 105 and best ask 100 gives 105 >= 100, so STOP_MARKET, while
        // trigger 95 gives TAKE_PROFIT_MARKET; a Sell with trigger 95 and best bid 100 gives 95 <=
        // 100, so STOP_MARKET.
        if (intent.Side == OrderSide.Buy)
        {
            if (intent.BestAskPrice is > 0m)
                classicalStop = trigger >= intent.BestAskPrice.Value;
        }
        else if (intent.BestBidPrice is > 0m)
        {
            // A trigger equal to the best price counts as a classical stop on either side.
            classicalStop = trigger <= intent.BestBidPrice.Value;
        }
        return classicalStop ? "STOP_MARKET" : "TAKE_PROFIT_MARKET";
    }

    private static string? ApplyQuantity(Dictionary<string, string> p, OrderIntent intent)
    {
        // When the value TruncateToStepSize derives from the quantity and QuantityPrecision is not
        // positive, placement fails with VolumeTooSmall and nothing is sent.
        var qty = AsterTradingMath.TruncateToStepSize(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
        if (qty <= 0)
            return TradingError.VolumeTooSmall;
        p["quantity"] = AsterTradingMath.FormatDecimal(qty);
        return null;
    }

    /// <summary>
    /// Shared by Execute, the conditional replacement and TryRestore; it posts the dictionary as
    /// given, so callers must already have set type, side and newClientOrderId. Exceptions from the
    /// POST are not caught here; each caller handles them.
    /// </summary>
    private async Task<OrderExecutionResult> Place(
        Dictionary<string, string> p,
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(Tag + " place → {Params}", Describe(p));
        // The JSON document is disposed when Place returns, so the reply is parsed into
        // AsterOrderResponse before that.
        using var doc = await _http.PostAsync(OrderPath, p, credentials, cancellationToken).ConfigureAwait(false);
        var response = AsterOrderResponse.Parse(doc.RootElement);

        _logger.LogInformation(
            Tag + " place ← {Symbol} id={Id} client={Client} status={Status} executed={Exec} avg={Avg}",
            symbol, response.OrderId, response.ClientOrderId, response.Status, response.ExecutedQty,
            response.AvgPrice);

        // A reply without a positive order id is treated as a failure even though the POST itself
        // did not throw.
        if (response.OrderId <= 0)
            return OrderExecutionResult.Failed(TradingError.Key(TradingError.EmptyResponse, OrderPath));

        // If the reply's client id is empty, the id generated by the caller and stored under
        // newClientOrderId is returned instead.
        var clientOrderId = string.IsNullOrEmpty(response.ClientOrderId) ? p["newClientOrderId"] : response.ClientOrderId;
        return OrderExecutionResult.Succeeded(
            response.OrderId, clientOrderId, response.Status, response.ExecutedQty, DateTimeOffset.UtcNow);
    }

    /// <inheritdoc/>
    public async Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderCancelResult.Failed(TradingError.SymbolMissing);
        // Either a positive orderId or a non-empty clientOrderId is enough; orderId 0 with
        // clientOrderId "abc" passes.
        if ((orderId is null || orderId <= 0) && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed(TradingError.OrderIdMissing);

        var credentials = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
            return OrderCancelResult.Failed(TradingError.Key(TradingError.CredentialsMissing, ExchangeLabel));

        try
        {
            var p = new Dictionary<string, string> { ["symbol"] = symbol };
            // When both ids are given only orderId is sent; the client id is used only when
            // orderId is missing or not positive.
            if (orderId is > 0)
                p["orderId"] = orderId.Value.ToString();
            else if (clientOrderId is not null)
                p["origClientOrderId"] = clientOrderId;

            using var doc = await _http.DeleteAsync(OrderPath, p, credentials, cancellationToken).ConfigureAwait(false);
            var response = AsterOrderResponse.Parse(doc.RootElement);
            _logger.LogInformation(
                Tag + " cancel ← {Symbol} id={Id} client={Client} status={Status}",
                symbol, response.OrderId, response.ClientOrderId, response.Status);

            // Ids missing from the reply are filled from the arguments, with 0 and an empty string
            // as the last fallbacks.
            return OrderCancelResult.Succeeded(
                response.OrderId > 0 ? response.OrderId : orderId ?? 0,
                response.ClientOrderId.Length > 0 ? response.ClientOrderId : clientOrderId ?? string.Empty,
                DateTimeOffset.UtcNow);
        }
        catch (AsterApiException ex) when (AsterTradingErrors.IsOrderGone(ex))
        {
            // An order the exchange no longer knows counts as cancelled, so repeating a cancel
            // succeeds; the returned ids are just the arguments.
            _logger.LogInformation(Tag + " Cancel: ордера уже нет ({Code}) — идемпотентный успех: {Symbol} id={Id}",
                ex.Code, symbol, orderId ?? 0);
            return OrderCancelResult.Succeeded(orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
        }
        catch (AsterApiException ex)
        {
            _logger.LogWarning(Tag + " Отмена отклонена биржей: {Code} {Message}", ex.Code, ex.Message);
            // Other rejections keep the exchange code in the failed result.
            return OrderCancelResult.Failed(
                AsterTradingErrors.ToMessage(ex, TradingError.CancelFailed, ExchangeLabel), ex.Code, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key(TradingError.CancelFailed, ex.Message));
        }
    }

    /// <inheritdoc/>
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
            return OrderModifyResult.Failed(TradingError.SymbolMissing);
        // Unlike Cancel, Modify needs the numeric orderId, because QueryOrder and the in-flight
        // key both use it.
        if (orderId is null or <= 0)
            return OrderModifyResult.Failed(TradingError.OrderIdMissing);
        if (newPrice <= 0)
            return OrderModifyResult.Failed(TradingError.PriceZero);
        // Other kinds are refused before any credential lookup or network call.
        if (kind is not (ActiveOrderKind.Regular or ActiveOrderKind.StopLoss))
            return OrderModifyResult.Failed(TradingError.Key(TradingError.ModifyUnsupported, kind));

        var credentials = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
            return OrderModifyResult.Failed(TradingError.Key(TradingError.CredentialsMissing, ExchangeLabel));

        // The id is claimed only after the argument and credential checks, and the try starts
        // after TryAdd, so only the caller that claimed the id removes it in finally; a second
        // Modify on the same id meanwhile fails with ModifyInProgress.
        if (!_modifyInFlight.TryAdd(orderId.Value, 0))
            return OrderModifyResult.Failed(TradingError.ModifyInProgress);
        try
        {
            // The live order is read first so the new request can reuse its side, type, remaining
            // quantity and flags, and so a filled or closed order is rejected before anything
            // changes.
            var current = await QueryOrder(symbol, orderId.Value, credentials, cancellationToken).ConfigureAwait(false);
            if (!current.IsOpen)
                return OrderModifyResult.Failed(current.Status == "FILLED" ? TradingError.OrderFilled : TradingError.Key(TradingError.OrderNotActive, current.Status));

            // Conditional orders go through cancel and re-place; the key released in finally stays
            // the old order id even when the re-place returns a new one.
            return current.IsConditional
                ? await ModifyConditionalViaCancelPlace(symbol, current, newPrice, credentials, cancellationToken).ConfigureAwait(false)
                : await ModifyViaAmend(symbol, current, newPrice, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (AsterApiException ex)
        {
            _logger.LogWarning(Tag + " Перенос отклонён биржей: {Code} {Message}", ex.Code, ex.Message);
            // An order-gone rejection becomes OrderNotFound; any other keeps its code and message
            // in ModifyRejected.
            return OrderModifyResult.Failed(
                AsterTradingErrors.IsOrderGone(ex)
                    ? TradingError.OrderNotFound
                    : TradingError.Key(TradingError.ModifyRejected, $"{ex.Code}: {ex.Message}"),
                ex.Code, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка Modify");
            // This also receives the InvalidOperationException from a failed TryRestore, so a
            // conditional order left off the book is reported as ModifyFailed.
            return OrderModifyResult.Failed(TradingError.Key(TradingError.ModifyFailed, ex.Message));
        }
        finally
        {
            _modifyInFlight.TryRemove(orderId.Value, out _);
        }
    }

    private async Task<AsterOrderResponse> QueryOrder(
        string symbol,
        long orderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // A signed GET on the order path with symbol and orderId returns the order's current
        // state, parsed the same way as placement replies.
        using var doc = await _http.GetAsync(
            OrderPath,
            new Dictionary<string, string> { ["symbol"] = symbol, ["orderId"] = orderId.ToString() },
            credentials,
            cancellationToken).ConfigureAwait(false);
        return AsterOrderResponse.Parse(doc.RootElement);
    }

    /// <summary>
    /// Перенос лимитного входа: родной <c>PUT /fapi/v3/order</c>, ордер не отменяется —
    /// при неуспехе он остаётся на старом месте.
    /// </summary>
    private async Task<OrderModifyResult> ModifyViaAmend(
        string symbol,
        AsterOrderResponse current,
        decimal newPrice,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Side and RemainingQty come from the queried order and only price changes; the result
        // falls back to the queried ids when the reply lacks them.
        var p = new Dictionary<string, string>
        {
            ["symbol"] = symbol,
            ["orderId"] = current.OrderId.ToString(),
            ["side"] = current.Side,
            ["quantity"] = AsterTradingMath.FormatDecimal(current.RemainingQty),
            ["price"] = AsterTradingMath.FormatDecimal(newPrice)
        };
        _logger.LogInformation(Tag + " amend → {Params}", Describe(p));
        using var doc = await _http.PutAsync(OrderPath, p, credentials, cancellationToken).ConfigureAwait(false);
        var response = AsterOrderResponse.Parse(doc.RootElement);
        _logger.LogInformation(
            Tag + " amend ← {Symbol} id={Id} price={Price} status={Status}",
            symbol, response.OrderId, response.Price, response.Status);
        return OrderModifyResult.Succeeded(
            response.OrderId > 0 ? response.OrderId : current.OrderId,
            response.ClientOrderId.Length > 0 ? response.ClientOrderId : current.ClientOrderId,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Перенос условного: DELETE + POST c <b>сохранением полного объёма</b>.
    /// Если новый ордер не встал — старый восстанавливается с прежней ценой и прежним типом.
    /// Позиция на это время может остаться <b>без стопа</b> (окно неатомарности):
    /// биржа условный ордер не переставляет.
    /// </summary>
    private async Task<OrderModifyResult> ModifyConditionalViaCancelPlace(
        string symbol,
        AsterOrderResponse current,
        decimal newTrigger,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Both new client ids, for the replacement and for a possible restore, are built from the
        // prefix extracted from the old client id.
        var brand = AsterOrderIds.ExtractPrefix(current.ClientOrderId);
        // The replacement copies type, side and working type from the live order, defaulting
        // working type to CONTRACT_PRICE when empty; only stopPrice takes the new trigger.
        var body = new Dictionary<string, string>
        {
            ["symbol"] = symbol,
            ["side"] = current.Side,
            ["positionSide"] = "BOTH",
            ["type"] = current.Type,
            ["workingType"] = current.WorkingType.Length > 0 ? current.WorkingType : "CONTRACT_PRICE",
            ["newOrderRespType"] = "RESULT",
            ["stopPrice"] = AsterTradingMath.FormatDecimal(newTrigger)
        };
        // A close-position stop is re-sent without a quantity; otherwise the remaining quantity
        // and the reduce-only flag carry over.
        if (current.ClosePosition)
            body["closePosition"] = "true";
        else
        {
            body["quantity"] = AsterTradingMath.FormatDecimal(current.RemainingQty);
            if (current.ReduceOnly)
                body["reduceOnly"] = "true";
        }
        if (current.Type is "STOP" or "TAKE_PROFIT")
        {
            // For limit stops the gap between limit price and trigger is kept. Example: price 99.5
            // and stop 100 give offset -0.5, so a new trigger of 102 gives price 101.5.
            var offset = current.Price - current.StopPrice;
            body["price"] = AsterTradingMath.FormatDecimal(newTrigger + offset);
            body["timeInForce"] = current.TimeInForce.Length > 0 ? current.TimeInForce : "GTC";
        }
        // The restore copy is taken before body gets its client id, then its stopPrice and price
        // are set back to the live order's values, so it rebuilds the old order under its own
        // fresh client id.
        var restoreBody = new Dictionary<string, string>(body)
        {
            ["stopPrice"] = AsterTradingMath.FormatDecimal(current.StopPrice),
            ["newClientOrderId"] = AsterOrderIds.NewClientOrderId(brand)
        };
        if (restoreBody.ContainsKey("price"))
            restoreBody["price"] = AsterTradingMath.FormatDecimal(current.Price);

        body["newClientOrderId"] = AsterOrderIds.NewClientOrderId(brand);
        try
        {
            // The DELETE reply is not inspected; only an exception changes the flow.
            using var cancelled = await _http.DeleteAsync(
                OrderPath,
                new Dictionary<string, string> { ["symbol"] = symbol, ["orderId"] = current.OrderId.ToString() },
                credentials,
                cancellationToken).ConfigureAwait(false);
        }
        catch (AsterApiException ex) when (!AsterTradingErrors.IsOrderGone(ex))
        {
            // A cancel rejected for any reason but the order being gone leaves the old order
            // untouched; an order-gone error falls through and the replacement is still placed.
            return OrderModifyResult.Failed(TradingError.Key(TradingError.ModifyCancelFailed, $"{ex.Code}: {ex.Message}"));
        }

        try
        {
            var placed = await Place(body, symbol, credentials, cancellationToken).ConfigureAwait(false);
            // Place returns a failed result instead of throwing when the reply has no order id, so
            // that case needs its own restore.
            if (!placed.Success || placed.OrderId is not > 0)
            {
                await TryRestore(symbol, restoreBody, credentials, cancellationToken).ConfigureAwait(false);
                return OrderModifyResult.Failed(
                    TradingError.Key(TradingError.ModifyRestored, placed.ErrorMessage ?? "empty response"));
            }
            _logger.LogInformation(Tag + " Перенос условного: {Symbol} {OldId} → {NewId} trigger={Trigger}",
                symbol, current.OrderId, placed.OrderId, newTrigger);
            return OrderModifyResult.Succeeded(
                placed.OrderId.Value, placed.ClientOrderId ?? body["newClientOrderId"], DateTimeOffset.UtcNow);
        }
        catch (AsterApiException ex)
        {
            // An exception thrown by TryRestore here leaves this method and reaches the generic
            // handler in Modify.
            await TryRestore(symbol, restoreBody, credentials, cancellationToken).ConfigureAwait(false);
            return OrderModifyResult.Failed(TradingError.Key(TradingError.ModifyRestored, $"{ex.Code}: {ex.Message}"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Network error or timeout on the replacement: try to put the original back.
            _logger.LogError(ex, Tag + " Ошибка выставления замены при переносе условного: {Symbol}", symbol);
            // The filter lets a cancellation of the caller's own token skip the restore and
            // propagate; any other exception, including an OperationCanceledException while the
            // token is not cancelled, triggers the restore.
            await TryRestore(symbol, restoreBody, credentials, cancellationToken).ConfigureAwait(false);
            return OrderModifyResult.Failed(TradingError.Key(TradingError.ModifyRestored, ex.Message));
        }
    }

    /// <summary>
    /// A failed or empty restore is logged and thrown as <see cref="InvalidOperationException"/>,
    /// so Modify reports a failure instead of a restore; the order then stays off the book.
    /// </summary>
    private async Task TryRestore(
        string symbol,
        Dictionary<string, string> restoreBody,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        OrderExecutionResult restored;
        try
        {
            // The restore goes through Place, so a reply without an order id comes back as a
            // failed result and is handled below rather than in the catch.
            restored = await Place(restoreBody, symbol, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol} — требуется ручная постановка",
                symbol);
            throw new InvalidOperationException($"restore failed for {symbol}: {ex.Message}", ex);
        }
        if (!restored.Success || restored.OrderId is not > 0)
        {
            _logger.LogError(Tag + " НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol} — требуется ручная постановка",
                symbol);
            throw new InvalidOperationException(
                $"restore failed for {symbol}: {restored.ErrorMessage ?? "empty response"}");
        }
        _logger.LogWarning(Tag + " Ордер восстановлен на старом месте: {Symbol} id={Id}",
            symbol, restored.OrderId);
    }

    /// <summary>
    /// newOrderRespType is left out of the log line because it is always RESULT wherever it is set
    /// in this service.
    /// </summary>
    private static string Describe(Dictionary<string, string> p) =>
        string.Join(" ", p.Where(kv => kv.Key != "newOrderRespType").Select(kv => $"{kv.Key}={kv.Value}"));
}
