/*
 * Turns trading intents into KuCoin futures REST calls that place, cancel and move orders, and
 * reports each outcome as a result object rather than an exception; only cancellation is rethrown.
 * Execute validates the intent, loads credentials and refuses hedge-mode accounts. It then builds
 * a JSON body through BaseBody and ApplyPriceAndType and sends it through Place, which registers
 * the exchange order id and returns an internal numeric id. Cancel and Modify resolve that
 * internal id back through the same registry, so an order must be placed through this service
 * before it can be addressed by id. Modify has no in-place edit: it reads the order, deletes it
 * and posts a replacement, and posts the old order again if the replacement fails. The symbol
 * margin-mode cache is shared state: Place confirms a mode after a 330005 retry, and Execute
 * invalidates it on a mode mismatch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.Trading;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Trading;

/// <summary>
/// Исполнение ордеров KuCoin Futures (классический REST v1 контрактов):
///   размер в контрактах; в hedge-режиме аккаунта ручные ордера не ставятся;
///   условные ордера (stop/take-profit) с направлением тригера up/down.
///   Позиционный стоп/тейк — закрывающий рыночный ордер (closeOrder:true);
///   при отказе биржи — повтор ордером фиксированного объёма с reduceOnly.
/// Перенос ордера на другую цену: правки ордера на месте нет → cancel + re-place,
/// при сбое постановки старый ордер восстанавливается на прежнем месте.
/// Коллизия режима маржи (330005) разруливается переключением marginMode CROSS ↔ ISOLATED.
/// Все ответы разбираются из сырого JSON-конверта биржи.
/// </summary>
public sealed class KuCoinClassicFuturesOrderExecutionService : IOrderExecutionService
{
    /// <summary>
    /// Base REST path. POST places an order, GET or DELETE with "/{exchange id}" reads or cancels
    /// one, and "/client-order/{clientOid}" cancels by client id.
    /// </summary>
    private const string OrdersPath = "/api/v1/orders";
    /// <summary>
    /// Used both as the credential storage key and as the exchange name inside error keys, so
    /// changing it changes which credentials are loaded.
    /// </summary>
    private const string ExchangeLabel = "KuCoin";
    private const string Tag = "[Service] [KuCoin] [Futures] [Trading]";

    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Maps exchange order ids to the internal long ids returned to callers; Cancel and Modify look
    /// them up through Ids.Resolve.
    /// </summary>
    private readonly KuCoinClassicOrderRegistry _registry;
    /// <summary>
    /// Holds the per-symbol margin mode and the account position mode. BaseBody reads it, Place
    /// confirms it and Execute invalidates it.
    /// </summary>
    private readonly KuCoinClassicFuturesSymbolModeCache _modes;
    private readonly KuCoinClassicFuturesLeverageService _leverage;
    private readonly ILogger<KuCoinClassicFuturesOrderExecutionService> _logger;

    /// <summary>Перенос ордера уже в работе (orderId) — анти double-tap.</summary>
    private readonly ConcurrentDictionary<long, byte> _modifyInFlight = new();

    /// <inheritdoc />
    public string ExchangeId => ExchangeLabel;

    /// <inheritdoc />
    public MarketType MarketType => MarketType.Futures;

    /// <summary>Конструктор сервиса исполнения фьючерсных ордеров.</summary>
    public KuCoinClassicFuturesOrderExecutionService(
        KuCoinAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        KuCoinClassicOrderRegistry registry,
        KuCoinClassicFuturesSymbolModeCache modes,
        KuCoinClassicFuturesLeverageService leverage,
        ILogger<KuCoinClassicFuturesOrderExecutionService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _registry = registry;
        _modes = modes;
        _leverage = leverage;
        _logger = logger;
    }

    /// <inheritdoc />
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        var instrument = intent.Instrument;
        var symbol = instrument.Symbol;

        // Checks run in a fixed order and the first failure wins, returning a localization key
        // rather than text. For example, a Limit intent with quantity 0 and price 0 reports
        // VolumeZero, not PriceZero.
        if (string.IsNullOrEmpty(symbol.Value))
            return (false, "Trading.Error.SymbolMissing");

        if (!IsSupportedOrderType(intent.Type))
            return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported", intent.Type, "KuCoin Futures"));

        if (intent.Quantity.Value <= 0m)
            return (false, "Trading.Error.VolumeZero");

        // Only limit-priced types need a positive price here; Market, StopLoss and TakeProfit may
        // carry price 0.
        if (intent.Type is OrderType.Limit or OrderType.StopLossLimit or OrderType.TakeProfitLimit or OrderType.LimitMaker && intent.Price.Value <= 0m)
            return (false, "Trading.Error.PriceZero");

        // A conditional order's trigger is StopPrice when set and Price otherwise. A StopLoss with
        // StopPrice null and Price 50 passes, while a trigger that resolves to 0 fails with
        // TriggerPriceZero.
        if (IsConditionalOrderType(intent.Type) && (intent.StopPrice ?? intent.Price.Value) <= 0m)
            return (false, "Trading.Error.TriggerPriceZero");

        return (true, null);
    }

    /// <summary>
    /// The types Execute can place; anything else is rejected by Validate before any network call.
    /// </summary>
    private static bool IsSupportedOrderType(OrderType type) =>
        type is OrderType.Market or OrderType.Limit or OrderType.StopLoss
            or OrderType.StopLossLimit or OrderType.TakeProfit
            or OrderType.TakeProfitLimit or OrderType.LimitMaker;

    /// <summary>
    /// Selects the conditional branch in Execute and the trigger check in Validate; Market and
    /// LimitMaker are not conditional.
    /// </summary>
    private static bool IsConditionalOrderType(OrderType type) =>
        type is OrderType.StopLoss or OrderType.StopLossLimit
            or OrderType.TakeProfit or OrderType.TakeProfitLimit;

    /// <inheritdoc />
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        var symbol = intent.Instrument.Symbol.Value;
        _logger.LogInformation(
            "[Service] [KuCoin] [Futures] [Trading] Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} Stop={Stop} Source={Source} ReduceOnly={RO}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value, intent.StopPrice, intent.Source, intent.ReduceOnly);

        // Validation runs before credentials are read, so an invalid intent never reaches storage
        // or the network.
        var (isValid, validationError) = Validate(intent);
        if (!isValid)
            return OrderExecutionResult.Failed(validationError ?? "Trading.Error.Unknown");

        // Missing or invalid credentials end the call with CredentialsMissing before the
        // position-mode lookup, which needs them.
        var credentials = await _credentialStorage.Get(ExchangeLabel);
        if (credentials == null || !credentials.IsValid)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            // Hedge-режим аккаунта ручной торговлей не поддерживается.
            // Если режим определить не удалось (null) — торговля не блокируется.
            var oneWay = await _modes.IsOneWayAsync(credentials, cancellationToken);
            // Only an explicit false blocks the order; true and null both let it through.
            if (oneWay == false)
                return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.HedgeModeManual", ExchangeLabel));

            // Conditional types go to ExecuteConditional and every other supported type goes to
            // ExecuteRegular.
            return IsConditionalOrderType(intent.Type)
                ? await ExecuteConditional(intent, symbol, credentials, cancellationToken)
                : await ExecuteRegular(intent, symbol, credentials, cancellationToken);
        }
        catch (KuCoinApiException ex)
        {
            _logger.LogWarning("[Service] [KuCoin] [Futures] [Trading] Ордер отклонён биржей: {Code} {Message}", ex.ErrorCode, ex.Message);
            // A margin-mode mismatch drops the cached mode for this symbol, so the next BaseBody
            // call reads it again instead of sending the stale value.
            if (KuCoinClassicTradingErrors.IsModeMismatch(ex))
                _modes.Invalidate(symbol);
            // The exchange code is carried into the result twice: as the message source and as a
            // numeric code, for callers that react to specific rejections.
            return OrderExecutionResult.Failed(
                KuCoinClassicTradingErrors.ToMessage(ex, "Trading.Error.PlaceFailed", ExchangeLabel),
                KuCoinClassicTradingErrors.NumericCode(ex),
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed result, so callers can
            // tell an aborted request from a rejected order.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [Futures] [Trading] Ошибка выставления ордера");
            // Any other error, such as a network failure, becomes PlaceFailed with the exception
            // message as its argument.
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", ex.Message));
        }
    }

    private async Task<OrderExecutionResult> ExecuteRegular(
        OrderIntent intent, string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // The intent quantity is converted to a contract size for the instrument. A result of zero
        // or less is rejected before any body is built.
        var contracts = KuCoinTradingMath.ToContracts(intent.Quantity.Value, intent.Instrument);
        if (contracts <= 0m)
            return OrderExecutionResult.Failed("Trading.Error.VolumeTooSmall");

        // The client order id is derived from the order type and source. It is also passed to
        // Place so that the registry links it to the exchange id.
        var clientOid = KuCoinOrderIds.NewClientOrderId(intent.Type, intent.Source);
        var body = await BaseBody(intent, symbol, clientOid, credentials, cancellationToken);
        // Size is set after BaseBody, which does not add one, and before ApplyPriceAndType, which
        // does not touch it.
        body["size"] = FormatSize(contracts);
        ApplyPriceAndType(body, intent.Type, intent.Price.Value, intent.TimeInForce);
        return await Place(body, symbol, clientOid, credentials, cancellationToken);
    }

    private async Task<OrderExecutionResult> ExecuteConditional(
        OrderIntent intent, string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var triggerPrice = intent.StopPrice ?? intent.Price.Value;
        // Only Algorithm market stops and take-profits count as position protection. Every other
        // conditional order, including limit stops from Algorithm, takes the plain conditional
        // path.
        var isPositionStop = intent.Source == OrderIntentSource.Algorithm
                             && intent.Type is OrderType.StopLoss or OrderType.TakeProfit;
        // Position stops are tagged StopLoss or TakeProfit by order type, and every other
        // conditional order becomes PendingStop. The kind selects the clientOid prefix and, for
        // position stops, the trigger direction.
        var kind = isPositionStop
            ? intent.Type == OrderType.TakeProfit
                ? ActiveOrderKind.TakeProfit
                : ActiveOrderKind.StopLoss
            : ActiveOrderKind.PendingStop;

        var contracts = KuCoinTradingMath.ToContracts(intent.Quantity.Value, intent.Instrument);
        if (contracts <= 0m)
            return OrderExecutionResult.Failed("Trading.Error.VolumeTooSmall");

        // Unlike ExecuteRegular, the prefix here comes from the kind, not from the order type and
        // source.
        var clientOid = KuCoinOrderIds.NewClientOrderId(KuCoinOrderIds.PrefixFor(kind));

        // direction (up/down): для позиционного стопа — по виду ордера и стороне,
        // для обычного условного ордера — от тригера относительно best bid/ask.
        var direction = isPositionStop
            ? KuCoinConditional.DirectionFor(kind, intent.Side)
            : KuCoinConditional.DirectionForPending(intent.Side, triggerPrice, intent.BestBidPrice, intent.BestAskPrice);

        var body = await BaseBody(intent, symbol, clientOid, credentials, cancellationToken);
        // The helper's result is compared against "UP" in upper case and sent in lower case; any
        // other value is sent as "down".
        body["stop"] = direction == "UP" ? "up" : "down";
        // The trigger is StopPrice when present and Price otherwise, matching the check in
        // Validate.
        body["stopPrice"] = KuCoinTradingMath.Price(triggerPrice);
        // Position stops send stopPriceType "MP", and every other conditional order sends "TP".
        body["stopPriceType"] = isPositionStop ? "MP" : "TP";
        // StopLoss and TakeProfit trigger a market order whatever their source. The limit variants
        // trigger a GTC limit order at intent.Price: a StopLossLimit with StopPrice 95 and Price
        // 94 triggers at 95 and rests at 94.
        var isMarketTrigger = intent.Type is OrderType.StopLoss or OrderType.TakeProfit;
        ApplyPriceAndType(body, isMarketTrigger ? OrderType.Market : OrderType.Limit, intent.Price.Value, TimeInForce.GTC);

        if (isPositionStop)
        {
            // Позиционный стоп — закрывающий рыночный ордер (closeOrder:true, без плеча).
            // Отказ биржи (кроме коллизии режима и ошибки авторизации) — повтор стопом
            // фиксированного объёма с reduceOnly.
            body["closeOrder"] = true;
            // The leverage added by BaseBody is dropped for the closing order and stays dropped on
            // the reduce-only retry below.
            body.Remove("leverage");
            try
            {
                // The first attempt carries no size, because closeOrder closes the position as a
                // whole; size is added only on the retry path.
                var result = await Place(body, symbol, clientOid, credentials, cancellationToken);
                _logger.LogInformation(
                    "[Service] [KuCoin] [Futures] [Trading] Позиционный стоп поставлен: {Symbol} {Kind} trigger={Trigger} stop={Dir} id={Id}",
                    symbol, kind, triggerPrice, body["stop"], result.OrderId);
                return result;
            }
            catch (KuCoinApiException ex) when (!KuCoinClassicTradingErrors.IsModeMismatch(ex)
                                                && !ex.IsAuthError)
            {
                // Mode mismatches and auth errors are not caught here and reach Execute's handler
                // unchanged. Any other exchange rejection falls through to the retry.
                _logger.LogWarning(
                    "[Service] [KuCoin] [Futures] [Trading] closeOrder-стоп отклонён ({Code} {Message}) — повтор стопом фиксированного объёма {Contracts} лотов",
                    ex.ErrorCode, ex.Message, contracts);
                // The same body and clientOid are reused, so a marginMode that Place switched
                // during the first attempt is kept for the retry.
                body.Remove("closeOrder");
            }

            // For position stops this line runs only after the closing order was rejected. The
            // retry is a fixed-size, reduce-only order of the computed contracts.
            body["reduceOnly"] = true;
        }

        // Plain conditional orders reach this line directly; position stops reach it only after
        // the closeOrder attempt failed.
        body["size"] = FormatSize(contracts);
        var placed = await Place(body, symbol, clientOid, credentials, cancellationToken);
        _logger.LogInformation(
            "[Service] [KuCoin] [Futures] [Trading] Условный ордер поставлен: {Symbol} {Kind} trigger={Trigger} stop={Dir} size={Size} id={Id}",
            symbol, kind, triggerPrice, body["stop"], contracts, placed.OrderId);

        return placed;
    }

    /// <summary>Общее тело ордера: маржа (с учётом последнего фактического режима), плечо, reduceOnly.</summary>
    private async Task<Dictionary<string, object>> BaseBody(
        OrderIntent intent, string symbol, string clientOid, ExchangeCredentials credentials, CancellationToken ct)
    {
        // Фактический режим символа: предписанный стартовый может не совпасть — используем его.
        var mode = await _modes.GetSymbolModeAsync(symbol, credentials, ct);
        // Leverage is fetched for every order, including position stops that later remove it from
        // the body.
        var leverage = await _leverage.LeverageForOrder(symbol, credentials, ct);

        // The body always holds clientOid, symbol, side, marginMode and leverage; callers add
        // size, type, price and stop fields. A null mode falls to "ISOLATED", because only a mode
        // with Isolated false selects "CROSS". Any side other than Sell is sent as "buy".
        var body = new Dictionary<string, object>
        {
            ["clientOid"] = clientOid,
            ["symbol"] = symbol,
            ["side"] = intent.Side == OrderSide.Sell ? "sell" : "buy",
            ["marginMode"] = mode is { Isolated: false } ? "CROSS" : "ISOLATED",
            ["leverage"] = leverage.ToString(CultureInfo.InvariantCulture)
        };
        // reduceOnly is only ever added; it is never sent as false.
        if (intent.ReduceOnly)
            body["reduceOnly"] = true;

        return body;
    }

    private static void ApplyPriceAndType(Dictionary<string, object> body, OrderType type, decimal price, TimeInForce tif)
    {
        // A market order gets only its type: the price argument is ignored, and no postOnly or
        // timeInForce key is set.
        if (type == OrderType.Market)
        {
            body["type"] = "market";
            return;
        }

        body["type"] = "limit";
        body["price"] = KuCoinTradingMath.Price(price);
        // postOnly replaces timeInForce. LimitMaker or GTX sends postOnly true with no
        // timeInForce. Otherwise IOC is sent as "IOC" and any other value as "GTC".
        if (type == OrderType.LimitMaker || tif == TimeInForce.GTX)
            body["postOnly"] = true;
        else
            body["timeInForce"] = tif == TimeInForce.IOC ? "IOC" : "GTC";
    }

    /// <summary>
    /// Size is sent as a string from the shared formatter, both for new orders and for the
    /// remaining size in Modify.
    /// </summary>
    private static string FormatSize(decimal contracts) =>
        KuCoinTradingMath.FormatDecimal(contracts);

    /// <summary>
    /// POST заявки + регистрация. Коллизия режима маржи (330005) не фатальна:
    /// marginMode переключается (CROSS ↔ ISOLATED), заявка повторяется,
    /// успешный режим кэшируется как фактический.
    /// </summary>
    private async Task<OrderExecutionResult> Place(
        Dictionary<string, object> body, string symbol, string clientOid, ExchangeCredentials credentials, CancellationToken ct)
    {
        // The body is serialized before the post and again after a mode switch, so the retry sends
        // the changed dictionary.
        var json = KuCoinTradingMath.ToJson(body);
        _logger.LogInformation("[Service] [KuCoin] [Futures] [Trading] place → {Body}", json);

        JsonDocument doc;
        try
        {
            doc = await _http.PostAsync(OrdersPath, json, credentials, ct);
        }
        catch (KuCoinApiException ex) when (ex.ErrorCode == "330005" &&
                                            body.TryGetValue("marginMode", out var modeValue))
        {
            // Only a 330005 on a body that has marginMode is retried, and only once; if the second
            // post fails, the exception leaves this method. The comparison ignores case, and any
            // value other than "ISOLATED" counts as cross, so a rejected "CROSS" is sent again as
            // "ISOLATED".
            var wasIsolated = string.Equals(Convert.ToString(modeValue, CultureInfo.InvariantCulture),
                                            "ISOLATED", StringComparison.OrdinalIgnoreCase);
            // The switch is written into the caller's dictionary, so a caller that reuses the body
            // keeps the mode that worked.
            body["marginMode"] = wasIsolated ? "CROSS" : "ISOLATED";
            json = KuCoinTradingMath.ToJson(body);
            _logger.LogInformation(
                "[Service] [KuCoin] [Futures] [Trading] 330005 — повтор с marginMode={Mode}: place → {Body}",
                body["marginMode"], json);
            doc = await _http.PostAsync(OrdersPath, json, credentials, ct);
            // Runs only after the retry succeeded. It records isolated as the opposite of the
            // rejected mode, so a rejected "CROSS" stores isolated true.
            _modes.ConfirmMarginMode(symbol, !wasIsolated);
        }

        // The response document is disposed once the id has been read and logged.
        using (doc)
        {
            var orderId = KuCoinJson.ReadString(doc.RootElement, "orderId");
            _logger.LogInformation(
                "[Service] [KuCoin] [Futures] [Trading] place ← {Response}",
                doc.RootElement.GetRawText());

            // A response without orderId counts as a failure with EmptyResponse, and nothing is
            // registered.
            if (string.IsNullOrEmpty(orderId))
                return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "orders"), null, DateTimeOffset.UtcNow);

            // The registry maps the exchange id and clientOid to an internal long id. Callers
            // receive that id, not the exchange id, and later pass it to Cancel and Modify.
            var internalId = _registry.Register(orderId, clientOid);
            // Placement is reported as NEW with nothing filled; fills are not checked here.
            return OrderExecutionResult.Succeeded(
                internalId,
                clientOid,
                status: "NEW",
                executedQuantity: 0m,
                responseTimestamp: DateTimeOffset.UtcNow);
        }
    }

    /// <inheritdoc />
    public async Task<OrderCancelResult> Cancel(string symbol, long? orderId, string? clientOrderId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderCancelResult.Failed("Trading.Error.SymbolMissing");

        // Only a positive internal id is resolved. An id the registry cannot resolve is treated as
        // absent, and the clientOrderId is used instead when one is given.
        var exchangeOrderId = orderId is > 0 ? _registry.Ids.Resolve(orderId.Value) : null;
        // With neither an exchange id nor a client id, the call fails before credentials are read.
        if (string.IsNullOrEmpty(exchangeOrderId) && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed("Trading.Error.OrderIdMissing");

        var credentials = await _credentialStorage.Get(ExchangeLabel);
        if (credentials == null || !credentials.IsValid)
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            string path;
            Dictionary<string, string>? query = null;
            // Cancelling by exchange id needs no query; cancelling by client id also sends the
            // symbol as a query parameter.
            if (!string.IsNullOrEmpty(exchangeOrderId))
            {
                path = OrdersPath + "/" + exchangeOrderId;
            }
            else
            {
                path = OrdersPath + "/client-order/" + clientOrderId;
                query = new Dictionary<string, string> { ["symbol"] = symbol };
            }

            // The response content is only logged; reaching the next line without an exception
            // counts as success.
            using var doc = await _http.DeleteAsync(path, query, credentials, cancellationToken);
            _logger.LogInformation(
                "[Service] [KuCoin] [Futures] [Trading] cancel ← {Symbol} id={Id} client={Client}: {Response}",
                symbol, exchangeOrderId ?? "-", clientOrderId ?? "-", doc.RootElement.GetRawText());

            // The result echoes the caller's ids, with 0 and an empty string when the caller
            // passed none.
            return OrderCancelResult.Succeeded(orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
        }
        catch (KuCoinApiException ex) when (KuCoinClassicTradingErrors.IsOrderGone(ex))
        {
            // Ордера уже нет (исполнен/сработал/отменён) — целевое состояние достигнуто.
            _logger.LogInformation(
                "[Service] [KuCoin] [Futures] [Trading] Cancel: ордера уже нет ({Code}) — идемпотентный успех: {Symbol} id={Id}",
                ex.ErrorCode, symbol, exchangeOrderId ?? clientOrderId);
            // Returns the same result as a successful cancel, so repeated cancels of one order do
            // not fail.
            return OrderCancelResult.Succeeded(orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
        }
        catch (KuCoinApiException ex)
        {
            // Any other exchange rejection becomes CancelFailed carrying the exchange code.
            _logger.LogWarning("[Service] [KuCoin] [Futures] [Trading] Отмена отклонена биржей: {Code} {Message}", ex.ErrorCode, ex.Message);
            return OrderCancelResult.Failed(
                KuCoinClassicTradingErrors.ToMessage(ex, "Trading.Error.CancelFailed", ExchangeLabel),
                KuCoinClassicTradingErrors.NumericCode(ex),
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of becoming a failed result.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [Futures] [Trading] Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CancelFailed", ex.Message));
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// KuCoin API не имеет модификации ордера по месту — перенос выполняется как
    /// cancel + re-place: ордер читается, старый снимается, остаток ставится по новой цене
    /// с сохранением маржи, плеча, условности и postOnly. Если постановка нового не удалась,
    /// старый ордер восстанавливается на прежнем месте.
    /// </remarks>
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
        // All input checks run before credentials are read and before the in-flight guard is
        // taken, so these early returns leave nothing to release.
        if (string.IsNullOrEmpty(symbol))
            return OrderModifyResult.Failed("Trading.Error.SymbolMissing");

        // Modify needs the internal id; unlike Cancel, it cannot work from clientOrderId alone.
        if (orderId is not > 0)
            return OrderModifyResult.Failed("Trading.Error.OrderIdMissing");

        if (newPrice <= 0m)
            return OrderModifyResult.Failed("Trading.Error.PriceZero");

        // Only Regular and PendingStop orders can be moved; StopLoss and TakeProfit position kinds
        // are refused.
        if (kind is not (ActiveOrderKind.Regular or ActiveOrderKind.PendingStop))
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyUnsupported", kind));

        // An id the registry does not know fails as OrderNotFound without calling the exchange.
        var exchangeOrderId = _registry.Ids.Resolve(orderId.Value);
        if (string.IsNullOrEmpty(exchangeOrderId))
            return OrderModifyResult.Failed("Trading.Error.OrderNotFound");

        var credentials = await _credentialStorage.Get(ExchangeLabel);
        if (credentials == null || !credentials.IsValid)
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        // Анти double-tap: пока перенос одного ордера не завершён — повторный запрос отбивается.
        if (!_modifyInFlight.TryAdd(orderId.Value, 0))
            return OrderModifyResult.Failed("Trading.Error.ModifyInProgress");

        // The guard entry exists from here on, and the finally below is the one place that removes
        // it. A second Modify for the same id while this one runs gets ModifyInProgress.
        try
        {
            return await ModifyViaCancelPlace(symbol, orderId.Value, exchangeOrderId, clientOrderId, newPrice, credentials, cancellationToken);
        }
        catch (KuCoinApiException ex)
        {
            _logger.LogWarning("[Service] [KuCoin] [Futures] [Trading] Перенос отклонён биржей: {Code} {Message}", ex.ErrorCode, ex.Message);
            // An exchange error that escapes the move, such as an order that vanished before the
            // delete, maps to OrderNotFound. Other exchange errors become ModifyRejected with code
            // and message.
            return OrderModifyResult.Failed(
                KuCoinClassicTradingErrors.IsOrderGone(ex)
                    ? "Trading.Error.OrderNotFound"
                    : TradingError.Key("Trading.Error.ModifyRejected", ex.ErrorCode + ": " + ex.Message),
                KuCoinClassicTradingErrors.NumericCode(ex),
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [Futures] [Trading] Ошибка Modify");
            // This also catches a failed restore, which TryRestore reports by throwing.
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyFailed", ex.Message));
        }
        finally
        {
            // Removing the entry in finally frees the id even when the move threw or was
            // cancelled.
            _modifyInFlight.TryRemove(orderId.Value, out _);
        }
    }

    /// <summary>
    /// Перенос ордера Cancel+Place: ордер читается, снимается, остаток ставится по новой цене.
    /// Сбой постановки нового ордера — старый восстанавливается на прежней цене/тригере.
    /// </summary>
    private async Task<OrderModifyResult> ModifyViaCancelPlace(
        string symbol,
        long oldId,
        string exchangeOrderId,
        string? clientOrderId,
        decimal newPrice,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // 1) Читаем текущий ордер — переносится именно ОСТАТОК (size - filledSize)
        JsonDocument readDoc;
        // If the order is already gone when it is read, the move stops before anything is deleted.
        try
        {
            readDoc = await _http.GetAsync(OrdersPath + "/" + exchangeOrderId, null, credentials, cancellationToken);
        }
        catch (KuCoinApiException ex) when (KuCoinClassicTradingErrors.IsOrderGone(ex))
        {
            return OrderModifyResult.Failed("Trading.Error.OrderNotFound");
        }

        using (readDoc)
        {
            var root = readDoc.RootElement;
            // A missing status reads as "open". The order is refused only when its status is not
            // open and isActive is false, so either signal is enough to continue.
            var status = KuCoinJson.ReadString(root, "status") ?? "open";
            var isActive = KuCoinJson.ReadBool(root, "isActive");
            if (!string.Equals(status, "open", StringComparison.OrdinalIgnoreCase) && !isActive)
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.OrderNotActive", status));

            var size = KuCoinJson.ReadDecimalOrDefault(root, "size");
            var filled = KuCoinJson.ReadDecimalOrDefault(root, "filledSize");
            // Example: size 10 and filledSize 4 give a remaining size of 6, which becomes the size
            // of both the replacement and the restore order. Missing fields read as 0.
            var remaining = size - filled;
            if (remaining <= 0m)
                return OrderModifyResult.Failed("Trading.Error.OrderFilled");

            // The old price and trigger are used only by the restore body; each reads as 0 when
            // absent.
            var oldPrice = KuCoinJson.ReadDecimalOrDefault(root, "price");
            var oldStop = KuCoinJson.ReadDecimalOrDefault(root, "stopPrice");

            // Новый clientOid — с префиксом старого ордера
            var prefix = KuCoinJson.ReadString(root, "clientOid") is { Length: > 0 } oldCoid
                ? KuCoinOrderIds.ExtractPrefix(oldCoid)
                : KuCoinOrderIds.ExtractPrefix(clientOrderId);
            // The prefix comes from the order's own clientOid and falls back to the caller's
            // clientOrderId when the exchange returns none, so the replacement keeps the same
            // prefix.
            var newClientOid = KuCoinOrderIds.NewClientOrderId(prefix);

            // Fields are copied from the exchange's view of the order, not from the caller's
            // arguments. An unknown side becomes "buy", any type other than "market" becomes
            // "limit", and a missing marginMode becomes "ISOLATED".
            var body = new Dictionary<string, object>
            {
                ["clientOid"] = newClientOid,
                ["symbol"] = symbol,
                ["side"] = KuCoinJson.ReadString(root, "side") is { } s
                           && string.Equals(s, "sell", StringComparison.OrdinalIgnoreCase)
                               ? "sell"
                               : "buy",
                ["type"] = KuCoinJson.ReadString(root, "type") is { } t
                           && string.Equals(t, "market", StringComparison.OrdinalIgnoreCase)
                               ? "market"
                               : "limit",
                ["size"] = FormatSize(remaining),
                ["marginMode"] = KuCoinJson.ReadString(root, "marginMode") ?? "ISOLATED"
            };

            var lastLeverage = KuCoinJson.ReadDecimalOrDefault(root, "leverage");
            // The order's own leverage is kept when it is positive; otherwise the leverage service
            // supplies the current value.
            body["leverage"] = (lastLeverage > 0
                                   ? lastLeverage
                                   : await _leverage.LeverageForOrder(symbol, credentials, cancellationToken))
                               .ToString(CultureInfo.InvariantCulture);
            if (KuCoinJson.ReadBool(root, "reduceOnly"))
                body["reduceOnly"] = true;

            // postOnly and timeInForce are exclusive here, as in ApplyPriceAndType, and a limit
            // order that reports no timeInForce gets "GTC".
            if (KuCoinJson.ReadBool(root, "postOnly"))
                body["postOnly"] = true;
            else if ((string)body["type"] == "limit")
                body["timeInForce"] = KuCoinJson.ReadString(root, "timeInForce") ?? "GTC";

            // Условный ордер: направление stop и тип цены тригера сохраняются,
            // тригер переносится на новую цену.
            var stopDir = KuCoinJson.ReadString(root, "stop");
            // Only an order with a stop direction and a positive trigger is treated as
            // conditional. newPrice then becomes the trigger, while the direction and price type
            // are kept.
            if (!string.IsNullOrEmpty(stopDir) && oldStop > 0m)
            {
                body["stop"] = stopDir;
                body["stopPriceType"] = KuCoinJson.ReadString(root, "stopPriceType") ?? "TP";
                body["stopPrice"] = KuCoinTradingMath.Price(newPrice);
            }

            // For a conditional limit order, price and trigger both take newPrice: old price 100
            // and trigger 101 moved to 105 send price and stopPrice "105". A market order gets no
            // price.
            if ((string)body["type"] == "limit")
                body["price"] = KuCoinTradingMath.Price(newPrice);

            // The restore body is a separate copy made before any request, so a margin mode that
            // Place switches on the replacement does not leak into it. It gets its own clientOid
            // with the same prefix.
            var restoreBody = new Dictionary<string, object>(body)
            {
                ["clientOid"] = KuCoinOrderIds.NewClientOrderId(
                    KuCoinOrderIds.ExtractPrefix((string)body["clientOid"]))
            };
            // Only keys present in the replacement are reset. The restore therefore puts back the
            // old price and trigger, 100 and 101 in the example above, but with the remaining size
            // rather than the full size.
            if (restoreBody.ContainsKey("price"))
                restoreBody["price"] = KuCoinTradingMath.Price(oldPrice);
            if (restoreBody.ContainsKey("stopPrice"))
                restoreBody["stopPrice"] = KuCoinTradingMath.Price(oldStop);

            // 2) Снимаем старый ордер; «ордера уже нет» — перенос прекращается (ордер исполнен/сработал)
            try
            {
                // A delete rejected because the order is already gone is not caught here. It
                // reaches Modify, which reports OrderNotFound, and no replacement is posted.
                using var delDoc = await _http.DeleteAsync(OrdersPath + "/" + exchangeOrderId, null, credentials, cancellationToken);
            }
            catch (KuCoinApiException ex) when (!KuCoinClassicTradingErrors.IsOrderGone(ex))
            {
                // Any other delete rejection stops the move with the old order still in place.
                return OrderModifyResult.Failed(
                    TradingError.Key("Trading.Error.ModifyCancelFailed", ex.ErrorCode + ": " + ex.Message));
            }

            // 3) Ставим новый ордер; при сбое — восстанавливаем старый на прежнем месте
            try
            {
                // The old order is already deleted at this point, so every failure path below
                // tries to post the restore body.
                var placed = await Place(body, symbol, newClientOid, credentials, cancellationToken);
                if (!placed.Success || placed.OrderId is not > 0)
                {
                    // A failed result without an exception, such as an empty response, also
                    // triggers the restore. Reaching the return means the restore was placed, and
                    // ModifyRestored tells the caller the old order is back at its old price.
                    await TryRestore(symbol, restoreBody, credentials, cancellationToken);
                    return OrderModifyResult.Failed(
                        TradingError.Key("Trading.Error.ModifyRestored", placed.ErrorMessage ?? "empty response"));
                }

                _logger.LogInformation(
                    "[Service] [KuCoin] [Futures] [Trading] Перенос: {Symbol} {OldId} → {NewId} price={Price}",
                    symbol, oldId, placed.OrderId, newPrice);
                // The caller gets the replacement's internal id, which differs from oldId. The old
                // order no longer exists on the exchange, so later calls need the new id.
                return OrderModifyResult.Succeeded(placed.OrderId.Value, newClientOid, DateTimeOffset.UtcNow);
            }
            catch (KuCoinApiException ex)
            {
                // An exchange rejection of the replacement restores with the caller's token; if
                // that restore fails, its exception leaves this method.
                await TryRestore(symbol, restoreBody, credentials, cancellationToken);
                return OrderModifyResult.Failed(
                    TradingError.Key("Trading.Error.ModifyRestored", ex.ErrorCode + ": " + ex.Message));
            }
            catch (Exception ex)
            {
                // A network error, timeout or cancellation also restores the already cancelled
                // old order, without the caller's cancellation token.
                await TryRestore(symbol, restoreBody, credentials, CancellationToken.None);
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", ex.Message));
            }
        }
    }

    /// <summary>Восстановление старого ордера после неудачного переноса; сбой логируется и бросается дальше.</summary>
    private async Task TryRestore(
        string symbol, Dictionary<string, object> restoreBody, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // Place is reused, so the restore also goes through the 330005 mode switch and is
            // registered under a new internal id that is not returned to the caller.
            var restored = await Place(restoreBody, symbol, (string)restoreBody["clientOid"], credentials, cancellationToken);
            // A failed result is turned into an exception, so every failure leaves through the
            // single handler below.
            if (!restored.Success || restored.OrderId is not > 0)
                throw new InvalidOperationException(restored.ErrorMessage ?? "empty response");
            _logger.LogWarning(
                "[Service] [KuCoin] [Futures] [Trading] Ордер восстановлен на старом месте: {Symbol} id={Id}",
                symbol, restored.OrderId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Service] [KuCoin] [Futures] [Trading] НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol} — требуется ручная постановка",
                symbol);
            // The failure is logged and rethrown, wrapped with the symbol, so the caller sees an
            // exception rather than a result.
            throw new InvalidOperationException($"restore failed for {symbol}: {ex.Message}", ex);
        }
    }
}
