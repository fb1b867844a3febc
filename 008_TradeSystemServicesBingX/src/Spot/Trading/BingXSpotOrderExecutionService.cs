/*
 * Sends, cancels and re-prices BingX spot orders through the base class's signed POST and GET
 * helpers, loading the "BingX" API keys at the start of each public operation. Execute validates
 * an OrderIntent, maps it to an exchange order type, size fields and a prefixed client order id,
 * and wraps the reply. Cancel treats "not exist" as success and, on "system busy", queries the
 * order before retrying. Modify allows one move per order id at a time and reads the live order
 * first. It then uses cancelReplace for regular limits, or Cancel plus a new place for pending
 * stops, and re-places the order at its old price when the old one is gone and no replacement
 * exists.
 */
using System;
using System.Collections.Concurrent;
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
using TradeSystem.Core.UserData;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;
using TradeSystem.Services.BingX.Spot.UserData;
using TradeSystem.Services.BingX.Spot.Trading.Dto;

namespace TradeSystem.Services.BingX.Spot.Trading;

/// <summary>
/// Spot сервис исполнения ордеров BingX. Отправка, отмена и перенос
/// ордеров через BingX Spot REST API:
/// - POST /openApi/spot/v1/trade/order — новый ордер
/// - POST /openApi/spot/v1/trade/cancel — отмена
/// - POST /openApi/spot/v1/trade/order/cancelReplace — перенос
/// - GET /openApi/spot/v1/trade/query — состояние ордера
/// </summary>
public sealed class BingXSpotOrderExecutionService : BingXAuthenticatedHttpService, IOrderExecutionService
{
    /// <summary>
    /// OrderEndpoint serves new orders, the place half of a pending-stop move and every restore;
    /// QueryEndpoint backs each state check after a busy or failed call.
    /// </summary>
    private const string OrderEndpoint = "/openApi/spot/v1/trade/order";
    private const string CancelEndpoint = "/openApi/spot/v1/trade/cancel";
    private const string QueryEndpoint = "/openApi/spot/v1/trade/query";
    private const string CancelReplaceEndpoint = "/openApi/spot/v1/trade/order/cancelReplace";

    /// <summary>
    /// Read with key "BingX" at the start of Execute, Cancel and Modify. The fetched credentials
    /// are then passed down to the helpers, so one operation signs all of its calls with the same
    /// keys.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;

    // Sink для синтетических репортов «фактически отменён».
    private readonly Action<IExecutionReport>? _syntheticReportSink;

    protected override string MarketTypeLabel => "Spot";

    /// <summary>ID биржи (BingX).</summary>
    public string ExchangeId => "BingX";

    /// <summary>Тип рынка (Spot).</summary>
    public MarketType MarketType => MarketType.Spot;

    // Защита Modify от конкурирующих запросов на один и тот же ордер.
    private readonly ConcurrentDictionary<long, byte> _modifyInFlight = new();
    /// <summary>
    /// Pause before each verification query, giving the exchange time to settle after a busy or
    /// failed call. A busy cancel can wait twice, about 800 ms plus request time.
    /// </summary>
    private static readonly TimeSpan BusyVerifyDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// The sink is optional. Without it, a pending-stop move still succeeds, but no synthetic
    /// Canceled report is produced for the old order.
    /// </summary>
    public BingXSpotOrderExecutionService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BingXSpotOrderExecutionService> logger,
        IServerTimeSynchronizer timeSynchronizer,
        Action<IExecutionReport>? syntheticReportSink = null)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _syntheticReportSink = syntheticReportSink;
    }

    /// <summary>
    /// Валидирует intent перед отправкой ордера: symbol, тип, объём, цена,
    /// триггерная цена.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        // Checks run in order and the first failure is returned, so an intent with both a missing
        // symbol and zero volume reports only SymbolMissing.
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
            return (false, "Trading.Error.SymbolMissing");

        if (!IsSupportedOrderType(intent.Type))
            return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported", intent.Type, "BingX Spot"));

        if (intent.Quantity.Value <= 0)
            return (false, "Trading.Error.VolumeZero");

        // Only limit-priced types need Price. Market, StopLoss and TakeProfit may carry a zero
        // price and still pass.
        if (intent.Type is OrderType.Limit or OrderType.LimitMaker or OrderType.StopLossLimit or OrderType.TakeProfitLimit)
        {
            if (intent.Price.Value <= 0)
                return (false, "Trading.Error.PriceZero");
        }

        // The trigger comes from StopPrice, or from Price when StopPrice is null. For example, a
        // StopLoss with StopPrice null and Price 0 fails here, while StopPrice 95 passes whatever
        // Price holds.
        if (IsConditionalOrderType(intent.Type) && (intent.StopPrice ?? intent.Price.Value) <= 0)
            return (false, "Trading.Error.TriggerPriceZero");

        return (true, null);
    }

    /// <summary>Типы ордеров, поддерживаемые BingX Spot.</summary>
    private static bool IsSupportedOrderType(OrderType type) => type switch
    {
        OrderType.Market or OrderType.Limit or OrderType.LimitMaker
            or OrderType.StopLoss or OrderType.StopLossLimit
            or OrderType.TakeProfit or OrderType.TakeProfitLimit => true,
        _ => false
    };

    /// <summary>Условный (триггерный) тип ордера — нужен stopPrice.</summary>
    private static bool IsConditionalOrderType(OrderType type) => type is
        OrderType.StopLoss or OrderType.StopLossLimit or OrderType.TakeProfit or OrderType.TakeProfitLimit;

    /// <summary>Размещает ордер через BingX Spot API.</summary>
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        var symbol = intent.Instrument.Symbol.Value;
        Logger.LogInformation(
            "[Service] [BingX] [Spot] [Trading] Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} Stop={Stop} Source={Source} QuoteAmt={QuoteAmt}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value, intent.StopPrice,
            intent.Source, intent.IntendedQuoteAmount);

        // Validation runs before credentials are read, so a malformed intent never costs a storage
        // lookup or an HTTP call.
        var (isValid, errorMessage) = Validate(intent);
        if (!isValid)
            return OrderExecutionResult.Failed(errorMessage ?? "Validation failed");

        var credentials = await _credentialStorage.Get("BingX");
        if (credentials == null || !credentials.IsValid)
            return OrderExecutionResult.Failed("BingX credentials не найдены или невалидны. Настройте API ключи.");

        try
        {
            // Example: LimitMaker maps to LIMIT and gets PostOnly below, while StopLossLimit
            // becomes TAKE_STOP_LIMIT from Algorithm and TRIGGER_LIMIT from Manual. The prefix is
            // chosen from type and source the same way, so a Manual StopLoss id is "PS" followed
            // by 32 hex digits.
            var exchangeType = ResolveExchangeOrderType(intent);
            // Префикс по маппингу (PreStep → "PS", SL → "SL", TP → "TP"); иначе — сырой guid.
            var clientOrderId = GenerateClientOrderId(BuildClientOidPrefix(intent.Type, intent.Source));

            // The generated client order id is kept locally so the result can fall back to it when
            // the reply carries none.
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = ConvertSide(intent.Side),
                ["type"] = exchangeType,
                ["newClientOrderId"] = clientOrderId
            };

            // A returned error aborts before any request is made. Market-type buys get
            // quoteOrderQty; everything else gets a truncated quantity.
            var (sizeError, useQuoteOrderQty) = FillSizeParameters(parameters, intent, exchangeType);
            if (sizeError != null) return OrderExecutionResult.Failed(sizeError);

            // Keyed on the exchange type rather than intent.Type, so both families of conditional
            // limits get a price, while TAKE_STOP_MARKET and TRIGGER_MARKET do not.
            if (exchangeType is "LIMIT" or "TAKE_STOP_LIMIT" or "TRIGGER_LIMIT")
                parameters["price"] = FormatDecimal(intent.Price.Value);

            if (exchangeType == "LIMIT")
            {
                // timeInForce is sent only for plain LIMIT. LimitMaker forces PostOnly whatever
                // TimeInForce the intent holds; an unknown value maps to GTC.
                parameters["timeInForce"] = intent.Type == OrderType.LimitMaker
                    ? "PostOnly"
                    : ConvertTimeInForce(intent.TimeInForce);
            }

            // Uses the same StopPrice-or-Price fallback that Validate already checked, so the
            // value sent here is positive.
            if (IsConditionalOrderType(intent.Type))
                parameters["stopPrice"] = FormatDecimal(intent.StopPrice ?? intent.Price.Value);

            // Ответ BingX Spot на POST order: { data: { orderId, symbol, status, clientOrderId, … } }
            var response = await PostSigned<BingXSpotOrderDto>(OrderEndpoint, parameters, credentials, cancellationToken);

            // A reply without a positive orderId becomes a failure even though the HTTP call
            // itself succeeded.
            return ParseOrderResult(response.Data, clientOrderId);
        }
        catch (BingXApiException ex)
        {
            Logger.LogWarning("[Service] [BingX] [Spot] [Trading] Ордер отклонён биржей: code={Code}, msg={Msg}", ex.ErrorCode, ex.Message);
            // A non-numeric or empty error code leaves the code at 0 in the failed result.
            int.TryParse(ex.ErrorCode, out var c);
            return OrderExecutionResult.Failed(ex.Message, c, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            // Any other exception, including cancellation of the token during the request, is
            // logged and returned as a PlaceFailed result instead of being thrown.
            Logger.LogError(ex, "[Service] [BingX] [Spot] [Trading] Ошибка выставления ордера");
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", ex.Message));
        }
    }

    /// <summary>Тип ордера BingX Spot для intent.</summary>
    private static string ResolveExchangeOrderType(OrderIntent intent)
    {
        // Every non-conditional type other than Market (Limit, LimitMaker) becomes LIMIT. Validate
        // has already rejected unsupported types before this runs.
        if (!IsConditionalOrderType(intent.Type))
            return intent.Type == OrderType.Market ? "MARKET" : "LIMIT";

        // Only the *Limit variants choose the LIMIT suffix. Stop-loss and take-profit share the
        // same exchange types, and they differ only in their client id prefix.
        var isLimit = intent.Type is OrderType.StopLossLimit or OrderType.TakeProfitLimit;
        // Only Algorithm-sourced conditional orders use the TAKE_STOP_* types. Every other source,
        // Manual included, gets TRIGGER_*.
        return intent.Source switch
        {
            OrderIntentSource.Algorithm => isLimit ? "TAKE_STOP_LIMIT" : "TAKE_STOP_MARKET",
            _ => isLimit ? "TRIGGER_LIMIT" : "TRIGGER_MARKET"
        };
    }

    /// <summary>Заполняет размер ордера: `quantity`, а для рыночной покупки — `quoteOrderQty`.</summary>
    private (string? Error, bool UseQuoteOrderQty) FillSizeParameters(
        Dictionary<string, string> parameters, OrderIntent intent, string exchangeType)
    {
        var qty = intent.Quantity.Value;
        // Example: Quantity 1.23456 with QuantityPrecision 3 is cut to 1.234, never rounded up, so
        // the order cannot exceed the requested size.
        var truncatedQty = TruncateToStepSize(qty, intent.Instrument.QuantityPrecision);
        // Covers plain market and both conditional market types. Their buys are sized in quote
        // currency instead of base quantity.
        var isMarket = exchangeType is "MARKET" or "TAKE_STOP_MARKET" or "TRIGGER_MARKET";

        if (isMarket && intent.Side == OrderSide.Buy)
        {
            // IntendedQuoteAmount wins. Otherwise the amount is quantity times a pivot:
            // BestAskPrice for Market, or the trigger (StopPrice, else Price) for conditional
            // markets. Example: qty 0.5 at ask 61234.5 gives 30617.25, truncated to QuotePrecision
            // (8 when unset). A missing or non-positive pivot, or a zero truncated quantity,
            // leaves it null.
            var quoteAmount = intent.IntendedQuoteAmount
                ?? ((intent.Type == OrderType.Market ? intent.BestAskPrice : intent.StopPrice ?? intent.Price.Value) is { } pivot
                    && pivot > 0 && truncatedQty > 0
                        ? TruncateToStepSize(truncatedQty * pivot, intent.Instrument.QuotePrecision ?? 8)
                        : (decimal?)null);

            // The pattern `is not > 0` rejects both a null and a non-positive amount.
            if (quoteAmount is not > 0)
                return ("BingX Spot Market BUY требует сумму в quote (IntendedQuoteAmount) или свежий BestAskPrice для конверсии. Выставьте ордер в режиме $ либо убедитесь, что стакан подгружен.", false);

            parameters["quoteOrderQty"] = FormatDecimal(quoteAmount.Value);
            return (null, true);
        }

        // Every order except a market-type buy reaches here. A quantity truncated to zero, such as
        // 0.0004 at precision 3, is rejected before sending.
        if (truncatedQty <= 0)
            return ("Trading.Error.VolumeTooSmall", false);

        parameters["quantity"] = FormatDecimal(truncatedQty);
        return (null, false);
    }

    /// <summary>
    /// Парсит ответ на создание ордера: `data` = `{ orderId, symbol, status, clientOrderId, … }`.
    /// Без orderId — ошибка; пустой статус считается NEW.
    /// </summary>
    private static OrderExecutionResult ParseOrderResult(BingXSpotOrderDto? data, string requestedClientOrderId)
    {
        // The timestamp is taken locally when the reply is parsed, not read from the exchange.
        var placedAt = DateTimeOffset.UtcNow;

        // A zero or missing id is treated the same as a null data block.
        if (data == null || data.OrderId <= 0)
            return OrderExecutionResult.Failed("Пустой ответ от биржи (нет orderId)", null, placedAt);

        var status = string.IsNullOrEmpty(data.Status) ? "NEW" : data.Status;
        // Для NEW executedQty отсутствует — парсится как 0.
        var executedQty = ParseDecimal(data.ExecutedQty);

        // The client order id echoed by the exchange wins; the locally generated one is used when
        // the reply has none.
        return OrderExecutionResult.Succeeded(
            data.OrderId,
            data.EffectiveClientOrderId ?? requestedClientOrderId,
            status,
            executedQty,
            placedAt);
    }

    #region Cancel

    /// <summary>
    /// A positive orderId takes priority, and clientOrderID is sent only when the id is missing or
    /// non-positive. Rejections containing "not exist" or a busy signal are handled specially, and
    /// other API errors return their numeric code.
    /// </summary>
    public async Task<OrderCancelResult> Cancel(string symbol, long? orderId, string? clientOrderId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderCancelResult.Failed("Trading.Error.SymbolMissing");
        if (!orderId.HasValue && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed("Trading.Error.OrderIdMissing");

        var credentials = await _credentialStorage.Get("BingX");
        if (credentials == null || !credentials.IsValid)
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", "BingX"));

        try
        {
            var parameters = new Dictionary<string, string> { ["symbol"] = symbol };
            if (orderId.HasValue && orderId.Value > 0)
                parameters["orderId"] = orderId.Value.ToString(CultureInfo.InvariantCulture);
            else
                parameters["clientOrderID"] = clientOrderId!;

            // Ответ BingX Spot на cancel:
            // { data: { orderId, symbol, status, clientOrderId, timeInForce, … } }
            var response = await PostSigned<BingXSpotOrderDto>(CancelEndpoint, parameters, credentials, cancellationToken);

            // Lifted comparison: when Data is null the condition is false, so the requested
            // orderId is reported, or 0 when cancelling by client id only.
            var cancelledOrderId = response.Data?.OrderId > 0 ? response.Data.OrderId : orderId.GetValueOrDefault();
            Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Ордер отменён: {Symbol} OrderId={OrderId}", symbol, cancelledOrderId);

            return OrderCancelResult.Succeeded(
                cancelledOrderId,
                response.Data?.EffectiveClientOrderId ?? clientOrderId ?? string.Empty,
                DateTimeOffset.UtcNow);
        }
        catch (BingXApiException ex)
        {
            // The match is on message text, case-insensitive. The ids in the result are the
            // caller's own, with 0 when only a client id was given.
            if (ex.Message.Contains("not exist", StringComparison.OrdinalIgnoreCase))
            {
                // Ордер уже снят на бирже (ручная отмена/протухание) или исполнен.
                // Для нашего намерения (ордера больше нет) это успех — иначе retry-цикл
                // бесконечно пытается отменить уже отсутствующий ордер.
                Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Отмена: ордер уже не существует (снят на бирже/исполнен): {Symbol} OrderId={OrderId}", symbol, orderId);
                return OrderCancelResult.Succeeded(orderId.GetValueOrDefault(), clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }

            // IsSystemBusy matches error code "100500" or the phrase "system is busy" in the
            // message.
            if (IsSystemBusy(ex))
            {
                // BingX отвечает «system busy» на cancel, но заявка НЕ обязательно осталась
                // на бирже: исполнение/отмена могли пройти. Верифицируем фактическое
                // состояние перед повтором.
                Logger.LogWarning("[Service] [BingX] [Spot] [Trading] Отмена: 100500 system busy — верифицируем фактическое состояние: {Symbol} OrderId={OrderId}", symbol, orderId);
                // Awaited inside a catch clause, so an exception thrown during verification is not
                // caught by the sibling catch below and leaves Cancel. Examples are token
                // cancellation during the delay and a non-API error from a query.
                return await ResolveBusyCancelAsync(symbol, orderId, clientOrderId, credentials, cancellationToken);
            }

            Logger.LogWarning("[Service] [BingX] [Spot] [Trading] Отмена отклонена: code={Code}, msg={Msg}", ex.ErrorCode, ex.Message);
            // The code is 0 when ErrorCode is not an integer.
            int.TryParse(ex.ErrorCode, out var cancelCode);
            return OrderCancelResult.Failed(ex.Message, cancelCode, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Service] [BingX] [Spot] [Trading] Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CancelFailed", ex.Message));
        }
    }

    /// <summary>
    /// Cancel вернул «system busy» — биржа могла уже снять/исполнить заявку.
    /// Подтверждаем состояние query-ом до двух раз, при живом ордере повторяем cancel.
    /// </summary>
    private async Task<OrderCancelResult> ResolveBusyCancelAsync(
        string symbol, long? orderId, string? clientOrderId, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // At most two rounds, each doing a delay and then a query. A gone or terminal order
        // returns at once, and a live one gets the cancel re-sent. Only a repeated busy reply
        // loops again.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The delay honours the token and throws when it is cancelled.
            await Task.Delay(BusyVerifyDelay, cancellationToken).ConfigureAwait(false);

            var (order, queryNotFound, queryError) = await QueryOrder(symbol, orderId, clientOrderId, credentials, cancellationToken);

            // A null order splits on NotFound. Confirmed absence is success. Any other query error
            // is returned as an ExchangeBusy failure carrying the query message, with no further
            // retry.
            if (order == null)
            {
                if (queryNotFound)
                {
                    Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Отмена после busy: ордера больше нет — фактически отменён: {Symbol} OrderId={OrderId}", symbol, orderId);
                    return OrderCancelResult.Succeeded(orderId.GetValueOrDefault(), clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
                }
                return OrderCancelResult.Failed(TradingError.Key("Trading.Error.ExchangeBusy", queryError));
            }

            // Any status outside NEW, PENDING and PARTIALLY_FILLED, such as FILLED or CANCELED,
            // counts as removed. The exchange's own ids are preferred when present.
            if (!IsAliveStatus(order.Status))
            {
                Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Отмена после busy: ордер терминален ({Status}) — фактически снят: {Symbol} OrderId={OrderId}", order.Status, symbol, orderId);
                return OrderCancelResult.Succeeded(
                    order.OrderId > 0 ? order.OrderId : orderId.GetValueOrDefault(),
                    order.EffectiveClientOrderId ?? clientOrderId ?? string.Empty,
                    DateTimeOffset.UtcNow);
            }

            // Ордер жив — повторяем cancel.
            try
            {
                // Same id choice as in Cancel, so the retry targets exactly the order that was
                // verified.
                var parameters = new Dictionary<string, string> { ["symbol"] = symbol };
                if (orderId.HasValue && orderId.Value > 0)
                    parameters["orderId"] = orderId.Value.ToString(CultureInfo.InvariantCulture);
                else
                    parameters["clientOrderID"] = clientOrderId!;

                var response = await PostSigned<BingXSpotOrderDto>(CancelEndpoint, parameters, credentials, cancellationToken);
                var cancelledOrderId = response.Data?.OrderId > 0 ? response.Data.OrderId : orderId.GetValueOrDefault();
                Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Ордер отменён повтором после busy: {Symbol} OrderId={OrderId}", symbol, cancelledOrderId);
                return OrderCancelResult.Succeeded(cancelledOrderId, response.Data?.EffectiveClientOrderId ?? clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }
            catch (BingXApiException ex)
            {
                // "not exist" on the retry means the earlier busy cancel had gone through.
                if (ex.Message.Contains("not exist", StringComparison.OrdinalIgnoreCase))
                    return OrderCancelResult.Succeeded(orderId.GetValueOrDefault(), clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
                // Non-busy errors end the loop at once with the exchange code. A busy reply falls
                // through to the next round's delay and query.
                if (!IsSystemBusy(ex))
                {
                    int.TryParse(ex.ErrorCode, out var busyCode);
                    return OrderCancelResult.Failed(ex.Message, busyCode, DateTimeOffset.UtcNow);
                }
                // опять busy — переспрашиваем состояние.
            }
        }

        // Reached when both rounds found a live order and the cancel retries kept answering busy.
        // The result carries 100500 so callers see the busy code.
        return OrderCancelResult.Failed(
            "Отмена: биржа отвечает «system busy», ордер всё ещё активен после повтора",
            100500, DateTimeOffset.UtcNow);
    }

    #endregion

    #region Modify

    /// <summary>
    /// Перенос цены ордера. Лимитные ордера переносятся через
    /// POST /openApi/spot/v1/trade/order/cancelReplace (STOP_ON_FAILURE);
    /// условные (Trigger) — через cancel + place.
    ///
    /// Поведение:
    /// 1. Query текущего ордера → статус, тип, остаток (origQty − executedQty)
    /// 2. cancelReplace с новой ценой на остаток
    /// 3. При успехе — Succeeded(newExchangeOrderId, clientOrderId, ts)
    /// 4. cancel прошёл, open нет — ордер восстанавливается на старом месте
    /// 5. Ошибка биржи на cancelReplace — верификация фактического состояния переноса
    /// </summary>
    public Task<OrderModifyResult> Modify(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        ActiveOrderKind kind = ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default)
    {
        // These checks run synchronously and return completed tasks, so invalid arguments never
        // touch storage or the in-flight set. Only a positive orderId is accepted because both
        // move paths address the order by id.
        if (string.IsNullOrEmpty(symbol))
            return Task.FromResult(OrderModifyResult.Failed("Trading.Error.SymbolMissing"));
        if (!orderId.HasValue || orderId.Value <= 0)
            return Task.FromResult(OrderModifyResult.Failed("Trading.Error.OrderIdMissing"));
        if (newPrice <= 0)
            return Task.FromResult(OrderModifyResult.Failed("Trading.Error.PriceZero"));

        // SL/TP переносятся через cancel + place в StopTakeUseCase.
        if (kind is ActiveOrderKind.StopLoss or ActiveOrderKind.TakeProfit)
            return Task.FromResult(OrderModifyResult.Failed("Modify SL/TP не поддерживается на BingX Spot (перенос линии — через cancel+place в StopTakeUseCase)"));

        // After SL/TP, only Regular and PendingStop remain; any other kind is refused, with its
        // name included in the error.
        if (kind != ActiveOrderKind.Regular && kind != ActiveOrderKind.PendingStop)
            return Task.FromResult(OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyUnsupported", kind)));

        // The async local function starts only after the argument checks pass, and it captures the
        // method parameters directly.
        return ModifyAsync();

        async Task<OrderModifyResult> ModifyAsync()
        {
            var credentials = await _credentialStorage.Get("BingX");
            if (credentials == null || !credentials.IsValid)
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", "BingX"));

            // Повторный запрос на тот же orderId, пока первый ещё выполняется, отклоняется.
            if (!_modifyInFlight.TryAdd(orderId!.Value, 0))
            {
                // The rejected caller leaves the entry alone, so the first Modify still owns it
                // and removes it in its finally block.
                Logger.LogWarning(
                    "[Service] [BingX] [Spot] [Trading] Modify: перенос {Symbol} OrderId={OrderId} уже выполняется — повторный запрос отклонён",
                    symbol, orderId.Value);
                return OrderModifyResult.Failed("Trading.Error.ModifyInProgress");
            }

            // Everything after the successful TryAdd sits inside this try. The finally block
            // therefore releases the order id on every exit, including exceptions.
            try
            {
                // Прочесть текущий ордер: статус, тип и остаток.
                var (current, _, detailError) = await QueryOrder(symbol, orderId.Value, null, credentials, cancellationToken);
                // The query uses orderId only; the caller's clientOrderId plays no part in reading
                // the current state.
                if (current == null)
                    return OrderModifyResult.Failed(detailError ?? "Trading.Error.OrderNotFound");

                if (!IsAliveStatus(current.Status))
                    return OrderModifyResult.Failed(TradingError.Key("Trading.Error.OrderNotActive", current.Status));

                // Example: OrigQty 10 with ExecutedQty 3.5 gives 6.5. Unparsable fields read as 0,
                // and the clamp stops over-reported execution from going negative.
                var remainingQty = Math.Max(0, ParseDecimal(current.OrigQty) - ParseDecimal(current.ExecutedQty));
                if (remainingQty <= 0)
                    return OrderModifyResult.Failed("Trading.Error.OrderFilled");

                // Тип текущего ордера нужен для восстановления на старом месте.
                var currentType = current.Type?.ToUpperInvariant() ?? "LIMIT";
                // The old id's role prefix is kept, so "SL…" stays "SL" plus a fresh guid, and ids
                // without a known prefix get a bare guid. currentType above falls back to LIMIT
                // when the exchange returns no type.
                var newClientOrderId = GenerateClientOrderId(ExtractClientOidPrefix(clientOrderId));

                // Условные ордера переносятся через cancel + place.
                if (kind == ActiveOrderKind.PendingStop)
                    return await ModifyConditionalViaCancelPlace(symbol, orderId.Value, clientOrderId, newPrice, side, current, currentType, remainingQty, newClientOrderId, credentials, cancellationToken);

                // STOP_ON_FAILURE is sent with the remaining quantity. The new order is always
                // LIMIT on the side the caller passed, and no timeInForce is sent.
                var parameters = new Dictionary<string, string>
                {
                    ["symbol"] = symbol,
                    ["cancelOrderId"] = orderId.Value.ToString(CultureInfo.InvariantCulture),
                    ["cancelReplaceMode"] = "STOP_ON_FAILURE",
                    ["side"] = ConvertSide(side),
                    ["quantity"] = FormatDecimal(remainingQty),
                    ["newClientOrderId"] = newClientOrderId,
                    ["type"] = "LIMIT",
                    ["price"] = FormatDecimal(newPrice)
                };

                // Declared outside the try so that only cancelReplace API errors go to
                // verification. Errors raised later fall through to the outer catches.
                BingXApiResponse<BingXSpotCancelReplaceResponseDto> response;
                try
                {
                    response = await PostSigned<BingXSpotCancelReplaceResponseDto>(
                        CancelReplaceEndpoint, parameters, credentials, cancellationToken);
                }
                catch (BingXApiException cre)
                {
                    Logger.LogWarning(
                        "[Service] [BingX] [Spot] [Trading] cancelReplace ошибка (code={Code}, msg={Msg}) — верифицируем фактическое состояние переноса",
                        cre.ErrorCode, cre.Message);

                    // Ошибка на cancelReplace НЕ означает гарантированного отказа:
                    // биржа могла снять/заменить ордер. Верифицируем query-ом по oldOrderId
                    // и ищем новый ордер перед восстановлением.
                    return await ResolveFailedCancelReplaceAsync(
                        cre, symbol, orderId.Value, side, current, currentType, remainingQty, newClientOrderId, credentials, cancellationToken);
                }

                var replaceData = response.Data;
                // A missing cancel result counts as not cancelled.
                var cancelOk = replaceData?.CancelResult?.Result ?? false;
                // A missing or false OpenResult counts as a failed move. cancelOk then decides
                // whether a restore is needed.
                if (replaceData?.OpenResult?.Result != true)
                {
                    var openMsg = replaceData?.OpenResult?.Msg;
                    var cancelMsg = replaceData?.CancelResult?.Msg;
                    // The message prefers the open failure, then the cancel failure, then
                    // "unknown".
                    var msg = !string.IsNullOrEmpty(openMsg)
                        ? openMsg
                        : !string.IsNullOrEmpty(cancelMsg) ? cancelMsg : "unknown";

                    // If the restore fails, TryRestoreOrder throws InvalidOperationException. The
                    // general catch then reports ModifyFailed instead of ModifyRejected.
                    if (cancelOk)
                    {
                        // cancel прошёл, open нет — иначе позиция осталась бы без ордера вообще.
                        Logger.LogWarning("[Service] [BingX] [Spot] [Trading] cancelReplace: cancel ok, open fail ({Msg}) — восстанавливаем ордер на старом месте", msg);
                        // Восстанавливаем обычным place ордером с той же стороной и ценой.
                        await TryRestoreOrder(symbol, side, current, currentType, remainingQty, newClientOrderId, credentials, cancellationToken);
                    }
                    else
                    {
                        Logger.LogWarning("[Service] [BingX] [Spot] [Trading] cancelReplace: cancel fail ({Msg}) — ордер остаётся на старом месте", msg);
                    }

                    return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRejected", msg));
                }

                // replaceData is non-null here because OpenResult.Result was true in the check
                // above.
                var newOrderId = replaceData.OrderOpenResponse?.OrderId ?? 0L;
                if (newOrderId <= 0)
                    return OrderModifyResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "cancelReplace"));

                Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Ордер перенесён: {Symbol} {OldId} → {NewId}, Price={Price}, Qty={Qty}",
                    symbol, orderId.Value, newOrderId, newPrice, remainingQty);

                // The old exchange id no longer exists, so callers must track the id returned
                // here.
                return OrderModifyResult.Succeeded(
                    newOrderId,
                    replaceData.OrderOpenResponse?.EffectiveClientOrderId ?? newClientOrderId,
                    DateTimeOffset.UtcNow);
            }
            catch (BingXApiException ex)
            {
                Logger.LogWarning("[Service] [BingX] [Spot] [Trading] Modify отклонён: code={Code}, msg={Msg}", ex.ErrorCode, ex.Message);
                int.TryParse(ex.ErrorCode, out var modifyCode);
                return OrderModifyResult.Failed(ex.Message, modifyCode, DateTimeOffset.UtcNow);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[Service] [BingX] [Spot] [Trading] Ошибка Modify");
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyFailed", ex.Message));
            }
            finally
            {
                // This runs only for the call that added the key, since a rejected duplicate
                // returned before entering the try.
                _modifyInFlight.TryRemove(orderId.Value, out _);
            }
        }
    }

    /// <summary>
    /// Перенос условного ордера (отложки) через cancel + place с новым stopPrice
    /// (и price для *_LIMIT). Если place не удался — ордер восстанавливается на старом месте.
    /// </summary>
    private async Task<OrderModifyResult> ModifyConditionalViaCancelPlace(
        string symbol, long oldOrderId, string? oldClientOrderId, decimal newPrice, OrderSide side,
        BingXSpotOrderDto current, string currentType, decimal remainingQty, string newClientOrderId,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Calls the public Cancel, so a busy reply goes through its verify-and-retry loop, and
        // "not exist" also counts as cancelled.
        var cancelResult = await Cancel(symbol, oldOrderId, oldClientOrderId, cancellationToken);
        if (!cancelResult.Success)
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyCancelFailed", cancelResult.ErrorMessage));

        // Cancel also succeeds for filled or missing orders, so the remainder is read again.
        var (afterCancel, _, afterCancelError) = await QueryOrder(symbol, oldOrderId, null, credentials, cancellationToken);
        // A null result means the query failed or found nothing. In that case the move fails
        // without placing a new order or restoring the old one.
        if (afterCancel == null)
            return OrderModifyResult.Failed(afterCancelError ?? "Trading.Error.OrderNotFound");
        // The fresh remainder replaces the one read before the cancel, so fills during the cancel
        // shrink both the new order and any restore. A zero remainder ends the move as
        // OrderFilled.
        remainingQty = Math.Max(0, ParseDecimal(afterCancel.OrigQty) - ParseDecimal(afterCancel.ExecutedQty));
        if (remainingQty <= 0)
            return OrderModifyResult.Failed("Trading.Error.OrderFilled");

        try
        {
            // The old exchange type is kept, so a TRIGGER_LIMIT stays TRIGGER_LIMIT. newPrice
            // becomes the trigger and, for *_LIMIT types, the limit price as well.
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = ConvertSide(side),
                ["type"] = currentType,
                ["newClientOrderId"] = newClientOrderId,
                ["stopPrice"] = FormatDecimal(newPrice)
            };
            // Example: a TRIGGER_MARKET buy of 0.5 at a new trigger of 100 sends quoteOrderQty 50.
            // Sells and limit types send quantity.
            SetOrderSize(parameters, side, currentType, remainingQty, newPrice);
            if (currentType.EndsWith("_LIMIT", StringComparison.Ordinal))
                parameters["price"] = FormatDecimal(newPrice);

            var response = await PostSigned<BingXSpotOrderDto>(OrderEndpoint, parameters, credentials, cancellationToken);
            // An empty reply is handled here and an API error in the catch below; both end in a
            // restore at the old price.
            var newOrderId = response.Data?.OrderId ?? 0L;
            if (newOrderId <= 0)
            {
                Logger.LogWarning("[Service] [BingX] [Spot] [Trading] Перенос отложки: пустой ответ place — восстанавливаем ордер на старом месте: {Symbol} OrderId={OrderId}", symbol, oldOrderId);
                // If the restore throws, the next line is skipped and the exception reaches
                // Modify's general catch.
                await TryRestoreOrder(symbol, side, current, currentType, remainingQty, newClientOrderId, credentials, cancellationToken);
                return OrderModifyResult.Failed("Перенос прерван (пустой ответ биржи) — ордер восстановлен на старом месте");
            }

            Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Отложка перенесена (cancel+place): {Symbol} {OldId} → {NewId}, Trigger={Price}, Qty={Qty}",
                symbol, oldOrderId, newOrderId, newPrice, remainingQty);
            // Emitted only after the new order exists, marking the old id as canceled through the
            // sink.
            EmitSyntheticCanceled(symbol, oldOrderId, oldClientOrderId, side, currentType);
            return OrderModifyResult.Succeeded(newOrderId, response.Data?.EffectiveClientOrderId ?? newClientOrderId, DateTimeOffset.UtcNow);
        }
        catch (BingXApiException ex)
        {
            Logger.LogWarning("[Service] [BingX] [Spot] [Trading] Перенос отложки: place нового не удался ({Msg}) — восстанавливаем ордер на старом месте", ex.Message);
            // The restore reuses newClientOrderId, since the place with that id was rejected.
            await TryRestoreOrder(symbol, side, current, currentType, remainingQty, newClientOrderId, credentials, cancellationToken);
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", ex.Message));
        }
    }

    /// <summary>
    /// Отдаёт в sink синтетический репорт «Canceled» по старому ордеру после переноса.
    /// </summary>
    private void EmitSyntheticCanceled(string symbol, long orderId, string? clientOrderId, OrderSide side, string exchangeType)
    {
        // With no sink there is no report, and the move result is unaffected.
        if (_syntheticReportSink == null)
            return;

        try
        {
            // Any *_LIMIT exchange type is reported as StopLossLimit and any other as StopLoss.
            var orderType = exchangeType.EndsWith("_LIMIT", StringComparison.Ordinal) ? OrderType.StopLossLimit : OrderType.StopLoss;
            // Both timestamps are the current Unix milliseconds. All quantities and prices are
            // zero; only symbol, side, type, status, order id and client order id carry data.
            _syntheticReportSink(new BingXSpotExecutionReport(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                symbol, side, orderType, 0m, 0m,
                OrderStatus.Canceled, ExecutionType.Canceled, orderId,
                0m, 0m, 0m, 0m, 0m, false, 0m, null, clientOrderId));
        }
        catch (Exception ex)
        {
            // Sink exceptions are logged and swallowed, so the successful move is still returned.
            Logger.LogWarning(ex, "[Service] [BingX] [Spot] [Trading] Не удалось эмитить синтетический Canceled для {Symbol} OrderId={OrderId}", symbol, orderId);
        }
    }

    /// <summary>
    /// cancelReplace вернул ошибку вместо операции — состояние переноса неопределённо.
    /// Query-верификация: ордер жив на старом месте (перенос не состоялся) /
    /// перенос фактически выполнен (новый ордер уже есть) /
    /// ордер снят, но новый не создан (восстановить на старом месте) /
    /// биржа недоступна (состояние не трогаем).
    /// </summary>
    private async Task<OrderModifyResult> ResolveFailedCancelReplaceAsync(
        BingXApiException error, string symbol, long oldOrderId, OrderSide side,
        BingXSpotOrderDto current, string currentType, decimal remainingQty, string newClientOrderId,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Waiting first lets the verification query see the outcome of the failed cancelReplace.
        await Task.Delay(BusyVerifyDelay, cancellationToken).ConfigureAwait(false);

        // The lookup uses the old order id only.
        var (oldOrder, oldNotFound, oldQueryError) = await QueryOrder(symbol, oldOrderId, null, credentials, cancellationToken);

        // Ордер жив на старом месте — перенос не состоялся, вернуть ошибку как есть.
        if (oldOrder != null && IsAliveStatus(oldOrder.Status))
        {
            Logger.LogInformation("[Service] [BingX] [Spot] [Trading] cancelReplace-верификация: ордер {OrderId} жив на старом месте — перенос не состоялся", oldOrderId);
            int.TryParse(error.ErrorCode, out var c);
            return OrderModifyResult.Failed(
                TradingError.Key("Trading.Error.ModifyRejected", error.Message),
                c, DateTimeOffset.UtcNow);
        }

        // A query error other than "not exist" leaves everything untouched, since a restore here
        // could duplicate an order the exchange already moved.
        if (oldOrder == null && !oldNotFound)
        {
            // Верификация неопределённа — ничего не трогаем, биржа могла фактически
            // перенести ордер.
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ExchangeBusy", oldQueryError));
        }

        // A filled old order leaves nothing to move or restore.
        if (oldOrder != null && string.Equals(oldOrder.Status, "FILLED", StringComparison.OrdinalIgnoreCase))
            return OrderModifyResult.Failed("Trading.Error.OrderFilled");

        // Ордер отменён (или статус неясен) — ищем новый ордер по newClientOrderId.
        var (replaced, _, _) = await QueryOrder(symbol, null, newClientOrderId, credentials, cancellationToken);
        // Finding the order by newClientOrderId means the replacement exists despite the error.
        // Any error from this lookup is ignored and treated as no replacement.
        if (replaced != null && replaced.OrderId > 0)
        {
            Logger.LogInformation("[Service] [BingX] [Spot] [Trading] cancelReplace-верификация: перенос фактически выполнен несмотря на ошибку биржи: {Symbol} {OldId} → {NewId}", symbol, oldOrderId, replaced.OrderId);
            return OrderModifyResult.Succeeded(replaced.OrderId, replaced.EffectiveClientOrderId ?? newClientOrderId, DateTimeOffset.UtcNow);
        }

        // Reached when the old order is canceled, missing or in an unrecognised state and no
        // replacement was found. If the restore throws, Modify returns ModifyFailed.
        Logger.LogWarning("[Service] [BingX] [Spot] [Trading] cancelReplace-верификация: ордер {OrderId} снят, новый не создан ({Msg}) — восстанавливаем на старом месте", oldOrderId, error.Message);
        await TryRestoreOrder(symbol, side, current, currentType, remainingQty, newClientOrderId, credentials, cancellationToken);
        return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", error.Message));
    }

    /// <summary>
    /// Восстанавливает ордер обычным place после неудачного переноса.
    /// Вызывается когда старый ордер снят, а новый не создан. A failed or empty restore is
    /// logged and thrown, so Modify reports a failure instead of a restore.
    /// </summary>
    private async System.Threading.Tasks.Task TryRestoreOrder(
        string symbol, OrderSide side, BingXSpotOrderDto current,
        string currentType, decimal remainingQty, string newClientOrderId,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Exceptions of every kind, including API rejections and the empty-reply check, are logged
        // and re-thrown as InvalidOperationException carrying the symbol.
        try
        {
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = ConvertSide(side),
                ["type"] = currentType,
                ["newClientOrderId"] = newClientOrderId
            };

            // Условный ордер требует stopPrice; лимитные типы — исходную цену.
            var oldPrice = ParseDecimal(current.Price);
            // A positive stop price marks a conditional order. It is resent and serves as the
            // quote pivot for market buys; otherwise the old limit price is the pivot.
            var oldStop = ParseDecimal(current.EffectiveStopPrice);
            if (oldStop > 0)
                parameters["stopPrice"] = FormatDecimal(oldStop);
            SetOrderSize(parameters, side, currentType, remainingQty, oldStop > 0 ? oldStop : oldPrice);
            // The `or` pattern binds to currentType only, so a price is added for the three limit
            // types whenever the old price parsed as positive.
            if (oldPrice > 0 && currentType is "LIMIT" or "TAKE_STOP_LIMIT" or "TRIGGER_LIMIT")
                parameters["price"] = FormatDecimal(oldPrice);
            // Plain LIMIT is restored with GTC, whatever the original timeInForce was.
            if (currentType == "LIMIT")
                parameters["timeInForce"] = "GTC";

            var response = await PostSigned<BingXSpotOrderDto>(OrderEndpoint, parameters, credentials, cancellationToken);
            // A reply without a positive id is turned into an exception, so it takes the same
            // failure path as an API error.
            if ((response.Data?.OrderId ?? 0) <= 0)
                throw new InvalidOperationException("empty response");
            Logger.LogInformation("[Service] [BingX] [Spot] [Trading] Ордер восстановлен после неудачного переноса: {Symbol} OrderId={OrderId}, Price={Price}, Stop={Stop}, Qty={Qty}",
                symbol, response.Data!.OrderId, oldPrice, oldStop, remainingQty);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Service] [BingX] [Spot] [Trading] НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol} — требуется ручная постановка", symbol);
            throw new InvalidOperationException($"restore failed for {symbol}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// GET /openApi/spot/v1/trade/query по orderId (или clientOrderID).
    /// Возвращает ордер, признак «не найден» и текст ошибки биржи.
    /// </summary>
    private async Task<(BingXSpotOrderDto? Data, bool NotFound, string? Error)> QueryOrder(
        string symbol, long? orderId, string? clientOrderId,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // A positive orderId wins; otherwise clientOrderID is sent, as an empty string when
            // both are absent.
            var parameters = new Dictionary<string, string> { ["symbol"] = symbol };
            if (orderId.HasValue && orderId.Value > 0)
                parameters["orderId"] = orderId.Value.ToString(CultureInfo.InvariantCulture);
            else
                parameters["clientOrderID"] = clientOrderId ?? string.Empty;

            var response = await GetSigned<BingXSpotOrderDto>(QueryEndpoint, parameters, credentials, cancellationToken);

            var data = response.Data;
            // A null Data, or Data with a null Type, is reported as not found with no error text.
            return data?.Type == null
                ? (null, NotFound: true, null)
                : (data, NotFound: false, null);
        }
        catch (BingXApiException ex)
        {
            // Only API errors are caught here, and other exceptions reach the caller. A "not
            // exist" message sets NotFound, while any other API error returns its message with
            // NotFound false.
            var notFound = ex.Message.Contains("not exist", StringComparison.OrdinalIgnoreCase);
            return (null, notFound, ex.Message);
        }
    }

    /// <summary>BingX «system busy» (error code 100500) — биржа перегружена,
    /// результат операции неизвестен.</summary>
    private static bool IsSystemBusy(BingXApiException ex)
        => ex.ErrorCode == "100500" || ex.Message.Contains("system is busy", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ордер остаётся «живым» при статусах NEW / PENDING / PARTIALLY_FILLED.</summary>
    private static bool IsAliveStatus(string? status)
        => status?.ToUpperInvariant() is "NEW" or "PENDING" or "PARTIALLY_FILLED";

    /// <summary>Размер ордера: для рыночной покупки — quoteOrderQty, иначе quantity.</summary>
    private static void SetOrderSize(Dictionary<string, string> parameters, OrderSide side, string type, decimal qty, decimal pivot)
    {
        // Example: a buy TRIGGER_MARKET of qty 2 at pivot 30.5 sends quoteOrderQty 61. A zero
        // pivot falls back to quantity, and FormatDecimal prints without trailing zeros or
        // grouping.
        if (side == OrderSide.Buy && type.EndsWith("_MARKET", StringComparison.Ordinal) && pivot > 0)
            parameters["quoteOrderQty"] = FormatDecimal(qty * pivot);
        else
            parameters["quantity"] = FormatDecimal(qty);
    }

    #endregion

    #region Парсинг/форматирование

    /// <summary>Конвертирует OrderSide в строку BingX API.</summary>
    private static string ConvertSide(OrderSide side) => side == OrderSide.Buy ? "BUY" : "SELL";

    /// <summary>Конвертирует TimeInForce в строку BingX API.</summary>
    private static string ConvertTimeInForce(TimeInForce tif) => tif switch
    {
        TimeInForce.GTC => "GTC",
        TimeInForce.IOC => "IOC",
        TimeInForce.FOK => "FOK",
        TimeInForce.GTX => "PostOnly",
        _ => "GTC"
    };

    /// <summary>Генерирует уникальный clientOrderId.</summary>
    private static string GenerateClientOrderId(string prefix) =>
        $"{prefix}{Guid.NewGuid():N}";

    /// <summary>
    /// Маппинг <see cref="OrderType"/> + <see cref="OrderIntentSource"/> в 2-символьный префикс clientOrderId:
    /// стоп от Manual → "PS", прочий стоп → "SL", тейк-профит → "TP", иначе пусто.
    /// </summary>
    private static string BuildClientOidPrefix(OrderType type, OrderIntentSource source) => type switch
    {
        OrderType.StopLoss or OrderType.StopLossLimit when source == OrderIntentSource.Manual => "PS",
        OrderType.StopLoss or OrderType.StopLossLimit => "SL",
        OrderType.TakeProfit or OrderType.TakeProfitLimit => "TP",
        _ => string.Empty
    };

    /// <summary>Извлекает известный 2-символьный префикс ("PS", "SL", "TP") из clientOrderId.</summary>
    private static string ExtractClientOidPrefix(string? clientOrderId)
    {
        // Null, empty and one-character ids yield no prefix. The comparison below is
        // case-sensitive.
        if (string.IsNullOrEmpty(clientOrderId) || clientOrderId.Length < 2) return string.Empty;
        var head = clientOrderId.Substring(0, 2);
        return head is "PS" or "SL" or "TP" ? head : string.Empty;
    }

    /// <summary>Отбрасывает лишние знаки после запятой до заданной точности (без округления).</summary>
    private static decimal TruncateToStepSize(decimal value, int precision)
    {
        // A precision of zero or less keeps only the integer part, so 7.9 becomes 7.
        if (precision <= 0) return Math.Truncate(value);
        // Example at precision 3: the factor is 1000, and 1.23456 becomes 1234.56, then 1234, then
        // 1.234. Math.Pow yields a double, which is cast to decimal.
        var factor = (decimal)Math.Pow(10, precision);
        return Math.Truncate(value * factor) / factor;
    }

    /// <summary>Форматирует decimal для API в инвариантной культуре (точка как разделитель).</summary>
    private static string FormatDecimal(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>Парсит decimal из string (не null + TryParse + InvariantCulture).</summary>
    private static decimal ParseDecimal(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0m;

    #endregion
}
