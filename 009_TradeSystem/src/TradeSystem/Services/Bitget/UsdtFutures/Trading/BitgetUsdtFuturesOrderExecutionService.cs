/*
 * Places, cancels and modifies Bitget USDT-margined futures orders by turning an OrderIntent or an
 * id pair into signed POST requests, and maps each response or caught exception into a result
 * object. Execute validates the intent, loads credentials and per-symbol account settings, sends
 * plain limit and market orders itself, and hands trigger types to ExecutePlanOrder.
 * ExecutePlanOrder sends algorithm-sourced stop and take-profit orders as TP/SL requests and all
 * other trigger orders as plan requests. Cancel tries the normal-order endpoint first and falls
 * back to the plan endpoint only for a set of not-found error codes. Client order ids carry a
 * prefix chosen by order type and source, and plan cancellation reads that prefix back to pick the
 * plan type.
 */
using System.Globalization;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.Dto;
using TradeSystem.Services.Bitget.Spot.Trading.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading;

/// <summary>
/// Its only fields are the two readonly dependencies set in the constructor, and every Execute,
/// Cancel and Modify call fetches credentials from storage again.
/// </summary>
public sealed class BitgetUsdtFuturesOrderExecutionService : BitgetAuthenticatedHttpService, IOrderExecutionService
{
    /// <summary>
    /// Looked up by ExchangeId on every Execute, Cancel and Modify; a missing entry, or one whose
    /// IsValid is false, fails the call before any order request is sent.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Only Execute reads it. Its MarginMode is copied into regular and plan requests but not into
    /// TP/SL requests, and its PosMode is only logged.
    /// </summary>
    private readonly BitgetUsdtFuturesAccountSettingsCache _settingsCache;

    /// <summary>
    /// Key used for every credential lookup; the text comes from the string cache rather than a
    /// literal.
    /// </summary>
    public string ExchangeId => StringCache.GetText2();
    public MarketType MarketType => MarketType.Futures;

    protected override string MarketTypeLabel => "UsdtFutures";

    public BitgetUsdtFuturesOrderExecutionService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        BitgetUsdtFuturesAccountSettingsCache settingsCache,
        ILogger<BitgetUsdtFuturesOrderExecutionService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _settingsCache = settingsCache;

        Logger.LogInformation("[UsdtFuturesOrderExecution] service initialized");
    }

    /// <summary>
    /// Validation, credential, settings and API failures come back as OrderExecutionResult.Failed
    /// rather than as thrown exceptions. Steps run in a fixed order (validate, credentials, account
    /// settings, then the plan path or the regular request), so an intent that fails validation
    /// never reaches the settings lookup or the exchange.
    /// </summary>
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        // For market orders the price is logged as (null), so a market intent's Price is never
        // formatted here.
        Logger.LogInformation(
            "[UsdtFuturesOrderExecution] Execute 시작. Symbol={Symbol} Side={Side} Type={Type} Qty={Qty} Price={Price} ReduceOnly={ReduceOnly}",
            intent.Instrument.Symbol.Value,
            intent.Side,
            intent.Type,
            intent.Quantity.Value,
            intent.Type == OrderType.Market ? "(null)" : intent.Price.Value.ToString(CultureInfo.InvariantCulture),
            intent.ReduceOnly);

        // Validate is also public, so callers can run the same checks beforehand; a null error
        // text is replaced by a generic message below.
        var (isValid, validationError) = Validate(intent);
        if (!isValid)
        {
            Logger.LogWarning("[UsdtFuturesOrderExecution] Validate 실패. Error={Error}", validationError);
            return OrderExecutionResult.Failed(validationError ?? "주문 값 검증 실패");
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
        {
            // The same text is both logged through the cached template and returned as the failure
            // message.
            var msg = "[UsdtFuturesOrderExecution] 자격증명 미등록 또는 값 누락";
            Logger.LogWarning(StringCache.GetString411(), msg);
            return OrderExecutionResult.Failed(msg);
        }

        var symbol = intent.Instrument.Symbol.Value;

        // posMode / marginMode 계정 설정 조회 (캐시 우선)
        BitgetUsdtFuturesSettings accountSettings;
        try
        {
            // Exceptions from the lookup are split in two: API errors keep the exchange's code and
            // message, and any other exception keeps only its message.
            accountSettings = await _settingsCache.GetOrLoadAsync(symbol, credentials, cancellationToken);
        }
        catch (BitgetApiException apiEx)
        {
            Logger.LogWarning("[UsdtFuturesOrderExecution] 계정 설정 로드 API 예외. Code={Code} Message={Message}",
                apiEx.ErrorCode, apiEx.ApiMessage);
            // int.TryParse leaves apiCode at 0 when ErrorCode is null or not numeric, so such
            // failures report code 0.
            int.TryParse(apiEx.ErrorCode, out var apiCode);
            return OrderExecutionResult.Failed(
                $"계정 설정 조회 실패: {apiEx.ApiMessage}",
                ApiErrorCode: apiCode);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[UsdtFuturesOrderExecution] 계정 설정 로드 예외. Symbol={Symbol}", symbol);
            return OrderExecutionResult.Failed($"계정 설정 조회 예외: {ex.Message}");
        }

        // Position mode changes nothing here. Any mode other than single_hold, compared without
        // regard to case, is only logged, and execution continues the same way.
        if (!string.Equals(accountSettings.PosMode, "single_hold", StringComparison.OrdinalIgnoreCase))
        {
            Logger.LogInformation(
                "[UsdtFuturesOrderExecution] POS_MODE={Mode}. 단일 주문 흐름에서 그대로 진행.",
                accountSettings.PosMode);
        }

        // Trigger types leave before the try block below, because the plan path catches its own
        // exceptions.
        if (IsTriggerOrderType(intent.Type))
        {
            return await ExecutePlanOrder(intent, credentials, accountSettings, cancellationToken);
        }

        try
        {
            // MapSide throws ArgumentException for any side other than Buy or Sell; the generic
            // catch at the end turns that into a failed result.
            var side = MapSide(intent.Side);
            // Size is truncated, never rounded, to the instrument's quantity precision. For
            // example, 0.12345 at precision 3 becomes 0.123, while 0.0004 becomes 0 and is
            // rejected by the next check without a request.
            var requestSize = TruncateToPrecision(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
            if (requestSize <= 0)
            {
                Logger.LogWarning(
                    StringCache.GetString417(),
                    intent.Quantity.Value,
                    intent.Instrument.QuantityPrecision,
                    intent.IntendedQuoteAmount?.ToString() ?? "(null)");
                // The message is assembled from cached fragments around the raw quantity, the base
                // asset and the precision, so the caller can see why the size collapsed to zero.
                var sizeMessage =
                    $"{StringCache.GetString418()}{intent.Quantity.Value.ToString(StringCache.GetText244())}{StringCache.GetString419()}{intent.Instrument.BaseAsset}{StringCache.GetString420()}{StringCache.GetString421()}{intent.Instrument.QuantityPrecision}{StringCache.GetString422()}";
                return OrderExecutionResult.Failed(
                    sizeMessage + StringCache.GetString423(),
                    ApiErrorCode: null);
            }

            // Market orders send no price and no force value. The only other type that can reach
            // this point is Limit, because Validate admits only six types and the four trigger
            // types were routed away above.
            var isMarket = intent.Type == OrderType.Market;
            var size = FormatDecimal(requestSize);
            var price = isMarket ? null : FormatDecimal(intent.Price.Value);
            var timeInForce = isMarket ? null : MapTimeInForce(intent.TimeInForce);
            var orderType = isMarket ? StringCache.GetText24() : StringCache.GetText23();
            // Limit and Market get an empty prefix from GenerateClientOrderIdPrefix, so the client
            // id is just the formatted Guid.
            var clientOid = BuildClientOid(GenerateClientOrderIdPrefix(intent.Type, intent.Source));

            // ReduceOnly is sent as the text YES or NO rather than as a boolean.
            var request = new BitgetUsdtFuturesPlaceOrderRequest
            {
                Symbol = symbol,
                MarginMode = accountSettings.MarginMode,
                Size = size,
                Price = price,
                Side = side,
                OrderType = orderType,
                Force = timeInForce,
                ClientOid = clientOid,
                ReduceOnly = intent.ReduceOnly ? "YES" : "NO",
            };

            Logger.LogInformation(
                "[UsdtFuturesOrderExecution] Bitget 주문 요청. Symbol={Symbol} OrderType={OrderType} Side={Side} MarginMode={MarginMode} Size={Size} Price={Price} Force={Force} ReduceOnly={ReduceOnly} ClientOid={ClientOid}",
                symbol, orderType, side, accountSettings.MarginMode, size, price ?? "(null)", timeInForce ?? "(null)", request.ReduceOnly, clientOid);

            // A BitgetApiException from this call is caught below with its exchange code kept; any
            // other exception keeps only its message.
            var response = await PostSigned<BitgetUsdtFuturesPlaceOrderRequest, BitgetOrderResultData>(
                StringCache.GetString426(), request, credentials, cancellationToken);

            // The timestamp is taken after the response arrives and becomes the result's received
            // time.
            var receivedAt = DateTimeOffset.UtcNow;
            return MapPlaceOrderResult(response, clientOid, receivedAt);
        }
        catch (BitgetApiException bitgetEx)
        {
            Logger.LogWarning(
                "[UsdtFuturesOrderExecution] Bitget API 예외. Code={Code} Message={Message}",
                bitgetEx.ErrorCode, bitgetEx.ApiMessage);
            // As with the settings lookup, a non-numeric or missing code becomes 0.
            int.TryParse(bitgetEx.ErrorCode, out var code);
            return OrderExecutionResult.Failed(
                bitgetEx.ApiMessage,
                ApiErrorCode: code,
                RespondedAt: DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            // This also catches the ArgumentException MapSide throws for an unmapped side.
            Logger.LogError(ex, StringCache.GetString428());
            return OrderExecutionResult.Failed($"주문 실행 예외: {ex.Message}");
        }
    }

    /// <summary>
    /// Second stage for trigger order types: it truncates the quantity once, then chooses between
    /// the TP/SL request and the plan request. The truncation runs before either request and
    /// outside any try block.
    /// </summary>
    private async Task<OrderExecutionResult> ExecutePlanOrder(
        OrderIntent intent,
        ExchangeCredentials credentials,
        BitgetUsdtFuturesSettings accountSettings,
        CancellationToken cancellationToken)
    {
        // Same truncation rule as the regular path; a quantity that truncates to zero fails here
        // and sends nothing.
        var quantity = TruncateToPrecision(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
        if (quantity <= 0)
        {
            Logger.LogWarning(
                StringCache.GetString435(),
                intent.Quantity.Value,
                intent.Instrument.QuantityPrecision);
            return OrderExecutionResult.Failed(
                $"{StringCache.GetString418()}{intent.Quantity.Value.ToString(StringCache.GetText244())}{StringCache.GetString419()}{intent.Instrument.BaseAsset}{StringCache.GetString420()}{StringCache.GetString421()}{intent.Instrument.QuantityPrecision}{StringCache.GetString436()}");
        }

        // Execute calls this method only for trigger types, so the type test always holds here and
        // the choice rests on Source. Algorithm intents go to PlaceTpslOrder, and Manual or any
        // other source goes to PlacePlanOrder.
        var isTpslOrder = intent.Source == OrderIntentSource.Algorithm
            && (intent.Type == OrderType.StopLoss
                || intent.Type == OrderType.TakeProfit
                || intent.Type == OrderType.StopLossLimit
                || intent.Type == OrderType.TakeProfitLimit);
        if (isTpslOrder)
        {
            return await PlaceTpslOrder(intent, credentials, quantity, cancellationToken);
        }

        // Account settings are passed only on this branch, because the TP/SL request carries no
        // margin mode.
        return await PlacePlanOrder(intent, credentials, accountSettings, quantity, cancellationToken);
    }

    /// <summary>
    /// Builds one plan request. Limit variants (StopLossLimit, TakeProfitLimit) send a limit price
    /// and a force value with the limit order-type text. Market variants send neither and use the
    /// market order-type text.
    /// </summary>
    private async Task<OrderExecutionResult> PlacePlanOrder(
        OrderIntent intent,
        ExchangeCredentials credentials,
        BitgetUsdtFuturesSettings accountSettings,
        decimal quantity,
        CancellationToken cancellationToken)
    {
        try
        {
            var symbol = intent.Instrument.Symbol.Value;
            var side = MapSide(intent.Side);
            var isLimit = intent.Type == OrderType.StopLossLimit || intent.Type == OrderType.TakeProfitLimit;
            var orderType = isLimit ? StringCache.GetText23() : StringCache.GetText24();

            // The trigger prefers StopPrice and falls back to Price, the same rule Validate
            // checks. With StopPrice null and Price 95, the order triggers at 95.
            var triggerPriceValue = intent.StopPrice ?? intent.Price.Value;
            var triggerPrice = FormatDecimal(triggerPriceValue);

            var size = FormatDecimal(quantity);

            // For limit variants Price is the execution price and StopPrice the trigger, which is
            // why Validate requires Price > 0 for those two types.
            var price = isLimit ? FormatDecimal(intent.Price.Value) : null;
            var timeInForce = isLimit ? MapTimeInForce(intent.TimeInForce) : null;
            // Stop-loss and take-profit prefixes are attached here as well, so
            // GetPlanTypeFromClientOid can later derive a plan type from the id.
            var clientOid = BuildClientOid(GenerateClientOrderIdPrefix(intent.Type, intent.Source));

            // PlanType and TriggerType are fixed cached texts for every plan order;
            // ModifyOverOrder sends the same GetText44 plan type, and GetPlanTypeFromClientOid
            // returns it by default.
            var request = new BitgetUsdtFuturesPlacePlanOrderRequest
            {
                PlanType = StringCache.GetText44(),
                Symbol = symbol,
                MarginMode = accountSettings.MarginMode,
                Size = size,
                TriggerPrice = triggerPrice,
                TriggerType = StringCache.GetText46(),
                Side = side,
                OrderType = orderType,
                Price = price,
                Force = timeInForce,
                ReduceOnly = intent.ReduceOnly ? "YES" : "NO",
                ClientOid = clientOid,
            };

            Logger.LogInformation(
                StringCache.GetString430(),
                symbol, side, orderType, accountSettings.MarginMode, size, triggerPrice, price ?? "(null)", timeInForce ?? "(null)", request.ReduceOnly, clientOid);

            var response = await PostSigned<BitgetUsdtFuturesPlacePlanOrderRequest, BitgetOrderResultData>(
                StringCache.GetString431(), request, credentials, cancellationToken);

            var receivedAt = DateTimeOffset.UtcNow;
            return MapPlaceOrderResult(response, clientOid, receivedAt);
        }
        catch (BitgetApiException bitgetEx)
        {
            Logger.LogWarning(
                "[UsdtFuturesOrderExecution] Bitget 조건부 API 예외. Code={Code} Message={Message}",
                bitgetEx.ErrorCode, bitgetEx.ApiMessage);
            int.TryParse(bitgetEx.ErrorCode, out var code);
            return OrderExecutionResult.Failed(
                bitgetEx.ApiMessage,
                ApiErrorCode: code,
                RespondedAt: DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringCache.GetString433());
            return OrderExecutionResult.Failed($"조건부 주문 실행 예외: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the TP/SL request used for algorithm-sourced trigger orders. It carries a hold side
    /// and a plan type chosen by order type. It has no margin mode, reduce-only flag, order type or
    /// limit price, and ExecutePrice is one fixed cached text for both market and limit variants.
    /// </summary>
    private async Task<OrderExecutionResult> PlaceTpslOrder(
        OrderIntent intent,
        ExchangeCredentials credentials,
        decimal quantity,
        CancellationToken cancellationToken)
    {
        try
        {
            var symbol = intent.Instrument.Symbol.Value;
            // Hold side inverts the order side: Sell gets the text MapSide returns for Buy, and
            // any other side gets the text MapSide returns for Sell. Because MapSide is not called
            // here, an unmapped side does not throw.
            var holdSide = intent.Side == OrderSide.Sell ? StringCache.GetText21() : StringCache.GetText22();
            var isTakeProfit = intent.Type == OrderType.TakeProfit || intent.Type == OrderType.TakeProfitLimit;
            // Take-profit types, plain or limit, use GetText227 and stop-loss types use
            // GetText226; GetPlanTypeFromClientOid returns these same two values when it derives a
            // plan type from a client id prefix.
            var planType = isTakeProfit ? StringCache.GetText227() : StringCache.GetText226();
            var triggerPrice = FormatDecimal(intent.StopPrice ?? intent.Price.Value);
            var size = FormatDecimal(quantity);
            var clientOid = BuildClientOid(GenerateClientOrderIdPrefix(intent.Type, intent.Source));

            var request = new BitgetUsdtFuturesPlaceTpslOrderRequest
            {
                Symbol = symbol,
                PlanType = planType,
                HoldSide = holdSide,
                TriggerPrice = triggerPrice,
                TriggerType = StringCache.GetText46(),
                ExecutePrice = StringCache.GetText47(),
                Size = size,
                ClientOid = clientOid,
            };

            Logger.LogInformation(
                StringCache.GetString437(),
                symbol, planType, holdSide, triggerPrice, size, clientOid);

            var response = await PostSigned<BitgetUsdtFuturesPlaceTpslOrderRequest, BitgetOrderResultData>(
                StringCache.GetString438(), request, credentials, cancellationToken);

            var receivedAt = DateTimeOffset.UtcNow;
            return MapPlaceOrderResult(response, clientOid, receivedAt);
        }
        catch (BitgetApiException bitgetEx)
        {
            Logger.LogWarning(StringCache.GetString439(), bitgetEx.ErrorCode, bitgetEx.ApiMessage);
            int.TryParse(bitgetEx.ErrorCode, out var code);
            // Positional form of the same failure call used elsewhere: message, numeric code (0 if
            // unparseable), response time.
            return OrderExecutionResult.Failed(bitgetEx.ApiMessage, code, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringCache.GetString440());
            return OrderExecutionResult.Failed(StringCache.GetString441() + ex.Message);
        }
    }

    /// <summary>
    /// Checks run in order, and the first failing rule returns false with its message; (true, null)
    /// means every rule passed. A Market order needs only a symbol, a positive quantity and a
    /// supported type, with no price check at all.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        if (string.IsNullOrWhiteSpace(intent.Instrument.Symbol.Value))
        {
            return (false, "Symbol 이 비어 있습니다.");
        }

        if (intent.Quantity.Value <= 0)
        {
            return (false, "Quantity 는 0보다 커야 합니다.");
        }

        if (!IsSupportedOrderType(intent.Type))
        {
            return (false, $"지원하지 않는 주문 타입입니다: {intent.Type}{StringCache.GetText235()}");
        }

        // Only plain Limit checks Price here; the two limit trigger variants check it inside the
        // trigger block below.
        if (intent.Type == OrderType.Limit && intent.Price.Value <= 0)
        {
            return (false, "Limit/Conditional/StopMarket 주문은 Price > 0 이어야 합니다.");
        }

        if (IsTriggerOrderType(intent.Type))
        {
            // A StopLoss with StopPrice null and Price 0 fails here. With StopPrice 90, the market
            // trigger variants pass whatever Price is.
            var triggerPriceValue = intent.StopPrice ?? intent.Price.Value;
            if (triggerPriceValue <= 0)
            {
                return (false, "Conditional/StopMarket 주문은 StopPrice 또는 Price > 0 이어야 합니다.");
            }

            if (intent.Type == OrderType.StopLossLimit || intent.Type == OrderType.TakeProfitLimit)
            {
                if (intent.Price.Value <= 0)
                {
                    return (false, "Conditional/StopMarket(Bitget) 주문은 Limit 가격 Price > 0 이어야 합니다.");
                }
            }
        }

        return (true, null);
    }

    /// <summary>
    /// Needs either an order id or a non-empty client id, and both may be sent. The normal endpoint
    /// is tried first, and its result (success or any failure) is returned unchanged unless its
    /// error code is in the not-found set, in which case the plan cancel's result replaces it.
    /// </summary>
    public async Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(
            "[UsdtFuturesOrderExecution] Cancel 시작. Symbol={Symbol} OrderId={OrderId} ClientOrderId={ClientOrderId}",
            symbol, orderId?.ToString() ?? "(null)", clientOrderId ?? "(null)");

        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderCancelResult.Failed("Symbol 이 비어 있습니다.");
        }

        // Null orderId with an empty client id fails here; a whitespace-only client id passes this
        // check and is sent as given.
        if (orderId is null && string.IsNullOrEmpty(clientOrderId))
        {
            return OrderCancelResult.Failed("orderId 또는 clientOrderId 중 하나는 필수입니다.");
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
        {
            return OrderCancelResult.Failed("자격증명 미등록 또는 값 누락");
        }

        var normalResult = await CancelNormalOrder(symbol, orderId, clientOrderId, credentials, cancellationToken);
        // A failure from the generic catch passes no API code, so it never matches and is returned
        // as the final result.
        if (IsCancelOrderNotFound(normalResult.ErrorCode))
        {
            Logger.LogDebug(
                "[UsdtFuturesOrderExecution] normal cancel 미발견({Code}). plan cancel 시도.",
                normalResult.ErrorCode);
            return await CancelPlanOrder(symbol, orderId, clientOrderId, credentials, cancellationToken);
        }

        return normalResult;
    }

    /// <summary>
    /// API exceptions are logged only at Debug here because a not-found code leads to the plan
    /// fallback rather than ending the call.
    /// </summary>
    private async Task<OrderCancelResult> CancelNormalOrder(
        string symbol,
        long? orderId,
        string? clientOrderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // An empty client id is sent as null rather than as an empty string; the order id is
            // formatted with invariant culture.
            var request = new BitgetUsdtFuturesCancelOrderRequest
            {
                Symbol = symbol,
                OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClientOid = string.IsNullOrEmpty(clientOrderId) ? null : clientOrderId,
            };

            var response = await PostSigned<BitgetUsdtFuturesCancelOrderRequest, BitgetOrderResultData>(
                StringCache.GetString402(), request, credentials, cancellationToken);

            var receivedAt = DateTimeOffset.UtcNow;
            // If the response has no parseable id, ParseOrderId gives 0 and the caller's orderId
            // is reported instead, or 0 when that was null too. The client id likewise falls back
            // to the caller's, then to an empty string.
            var parsedOrderId = ParseOrderId(response.Data?.OrderId);
            var resultOrderId = parsedOrderId > 0 ? parsedOrderId : orderId.GetValueOrDefault();
            var resultClientOrderId = string.IsNullOrEmpty(response.Data?.ClientOid)
                ? (clientOrderId ?? string.Empty)
                : response.Data!.ClientOid!;

            Logger.LogInformation(
                "[UsdtFuturesOrderExecution] Cancel 성공. OrderId={OrderId} ClientOrderId={ClientOrderId}",
                resultOrderId, resultClientOrderId);

            return OrderCancelResult.Succeeded(resultOrderId, resultClientOrderId, receivedAt);
        }
        catch (BitgetApiException bitgetEx)
        {
            Logger.LogDebug(
                "[UsdtFuturesOrderExecution] Cancel API 예외. Code={Code} Message={Message}",
                bitgetEx.ErrorCode, bitgetEx.ApiMessage);
            int.TryParse(bitgetEx.ErrorCode, out var code);
            return OrderCancelResult.Failed(bitgetEx.ApiMessage, code, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[UsdtFuturesOrderExecution] Cancel 예외.");
            return OrderCancelResult.Failed($"취소 예외: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels a single-item list on the plan endpoint, with the plan type derived from the client
    /// id prefix because the caller passes no order type.
    /// </summary>
    private async Task<OrderCancelResult> CancelPlanOrder(
        string symbol,
        long? orderId,
        string? clientOrderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // A null, empty or one-character client id yields the default GetText44 plan type.
        var planType = GetPlanTypeFromClientOid(clientOrderId);

        try
        {
            var request = new BitgetUsdtFuturesCancelPlanOrderRequest
            {
                Symbol = symbol,
                PlanType = planType,
                OrderIdList = new List<BitgetUsdtFuturesCancelPlanOrderItem>
                {
                    new BitgetUsdtFuturesCancelPlanOrderItem
                    {
                        OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                        ClientOid = string.IsNullOrEmpty(clientOrderId) ? null : clientOrderId,
                    },
                },
            };

            Logger.LogInformation(
                StringCache.GetString396(),
                planType, symbol, orderId?.ToString() ?? "(null)", clientOrderId ?? "(null)");

            var response = await PostSigned<BitgetUsdtFuturesCancelPlanOrderRequest, BitgetOrderResultData>(
                StringCache.GetString397(), request, credentials, cancellationToken);

            var receivedAt = DateTimeOffset.UtcNow;
            var parsedOrderId = ParseOrderId(response.Data?.OrderId);
            // Same fallback as the normal cancel: a zero parse result reports the caller's
            // orderId, or 0 when it is null.
            var resultOrderId = parsedOrderId > 0 ? parsedOrderId : orderId ?? 0;
            var resultClientOrderId = string.IsNullOrEmpty(response.Data?.ClientOid)
                ? (clientOrderId ?? string.Empty)
                : response.Data!.ClientOid!;

            Logger.LogInformation(
                "[UsdtFuturesOrderExecution] Plan cancel 응답. OrderId={OrderId} ClientOrderId={ClientOrderId}.",
                resultOrderId, resultClientOrderId);

            return OrderCancelResult.Succeeded(resultOrderId, resultClientOrderId, receivedAt);
        }
        catch (BitgetApiException bitgetEx)
        {
            Logger.LogWarning(
                "[UsdtFuturesOrderExecution] Plan cancel API 예외. Code={Code} Message={Message}",
                bitgetEx.ErrorCode, bitgetEx.ApiMessage);
            int.TryParse(bitgetEx.ErrorCode, out var code);
            return OrderCancelResult.Failed(bitgetEx.ApiMessage, code, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[UsdtFuturesOrderExecution] Plan cancel 예외.");
            return OrderCancelResult.Failed($"조건부 취소 예외: {ex.Message}");
        }
    }

    /// <summary>
    /// All rejections happen before credentials are fetched. Take-profit and stop-loss kinds are
    /// refused so the caller can cancel and re-place them. PendingStop goes to the plan modify,
    /// where newPrice becomes the new trigger price; Regular goes to the order modify, where
    /// newPrice becomes the new limit price.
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
        Logger.LogInformation(
            "[UsdtFuturesOrderExecution] Modify 시작 (WS OCR). Symbol={Symbol} OrderId={OrderId} ClientOrderId={ClientOrderId} NewPrice={NewPrice} Qty={Qty} Side={Side} Kind={Kind}",
            symbol, orderId?.ToString() ?? "(null)", clientOrderId ?? "(null)", newPrice, quantity, side, kind);

        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderModifyResult.Failed("Symbol 이 비어 있습니다.");
        }

        if (orderId is null && string.IsNullOrEmpty(clientOrderId))
        {
            return OrderModifyResult.Failed("orderId 또는 clientOrderId 중 하나는 필수입니다.");
        }

        if (newPrice <= 0)
        {
            return OrderModifyResult.Failed("수정 가격은 0보다 커야 합니다.");
        }

        // This check must come before the supported-kind check so that TP/SL kinds get the
        // specific cancel-and-place message.
        if (kind == ActiveOrderKind.TakeProfit || kind == ActiveOrderKind.StopLoss)
        {
            return OrderModifyResult.Failed("Take-Profit/Stop-Loss plan 주문은 WS 수정을 지원하지 않습니다. 호출 측에서 cancel+place를 사용하세요.");
        }

        if (kind != ActiveOrderKind.Regular && kind != ActiveOrderKind.PendingStop)
        {
            return OrderModifyResult.Failed($"지원하지 않는 주문 종류입니다: {kind}");
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is null || !credentials.IsValid)
        {
            return OrderModifyResult.Failed("자격증명 미등록 또는 값 누락");
        }

        if (kind == ActiveOrderKind.PendingStop)
        {
            return await ModifyOverOrder(symbol, orderId, clientOrderId, newPrice, quantity, credentials, cancellationToken);
        }

        return await ModifyInitOrder(symbol, orderId, clientOrderId, newPrice, quantity, credentials, cancellationToken);
    }

    /// <summary>
    /// Every call sends a new client id made of a Guid with no prefix. If the response omits a
    /// client id, that new id is reported rather than the caller's old one.
    /// </summary>
    private async Task<OrderModifyResult> ModifyInitOrder(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            var newClientOid = BuildClientOid(string.Empty);
            // A quantity of 0 or less sends no new size; for example, quantity 0 with newPrice
            // 101.5 only changes the price.
            var newSize = quantity > 0 ? FormatDecimal(quantity) : null;
            var formattedPrice = FormatDecimal(newPrice);

            var request = new BitgetUsdtFuturesModifyOrderRequest
            {
                Symbol = symbol,
                OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClientOid = string.IsNullOrEmpty(clientOrderId) ? null : clientOrderId,
                NewClientOid = newClientOid,
                NewPrice = formattedPrice,
                NewSize = newSize,
            };

            Logger.LogInformation(
                StringCache.GetString452(),
                symbol, orderId?.ToString() ?? "(null)", formattedPrice, newSize ?? "(null)", newClientOid);

            var response = await PostSigned<BitgetUsdtFuturesModifyOrderRequest, BitgetOrderResultData>(
                StringCache.GetString453(), request, credentials, cancellationToken);

            var receivedAt = DateTimeOffset.UtcNow;
            var parsedOrderId = ParseOrderId(response.Data?.OrderId);
            // With no parseable id in the response, the caller's orderId is reported, or 0 when it
            // is null.
            var resultOrderId = parsedOrderId > 0 ? parsedOrderId : orderId.GetValueOrDefault();
            var resultClientOrderId = !string.IsNullOrEmpty(response.Data?.ClientOid)
                ? response.Data!.ClientOid!
                : newClientOid;

            Logger.LogInformation(
                "[UsdtFuturesOrderExecution] Modify (init/OCR) 성공. OrderId={OrderId} ClientOrderId={ClientOrderId}",
                resultOrderId, resultClientOrderId);

            return OrderModifyResult.Succeeded(resultOrderId, resultClientOrderId, receivedAt);
        }
        catch (BitgetApiException bitgetEx)
        {
            Logger.LogWarning(
                "[UsdtFuturesOrderExecution] Modify(init/OCR) API 예외. Code={Code} Message={Message}",
                bitgetEx.ErrorCode, bitgetEx.ApiMessage);
            int.TryParse(bitgetEx.ErrorCode, out var code);
            return OrderModifyResult.Failed(
                bitgetEx.ApiMessage, code, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[UsdtFuturesOrderExecution] Modify(init/OCR) 예외.");
            return OrderModifyResult.Failed($"init 정정 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Changes the trigger price of a plan order using the same fixed plan type PlacePlanOrder
    /// sends. No new client id is generated, so the fallback client id is the caller's, or an empty
    /// string.
    /// </summary>
    private async Task<OrderModifyResult> ModifyOverOrder(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // As in the regular modify, a quantity of 0 or less leaves NewSize null.
            var newSize = quantity > 0 ? FormatDecimal(quantity) : null;
            var newTriggerPrice = FormatDecimal(newPrice);

            var request = new BitgetUsdtFuturesModifyPlanOrderRequest
            {
                Symbol = symbol,
                PlanType = StringCache.GetText44(),
                OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClientOid = string.IsNullOrEmpty(clientOrderId) ? null : clientOrderId,
                NewTriggerPrice = newTriggerPrice,
                NewSize = newSize,
            };

            Logger.LogInformation(
                StringCache.GetString446(),
                symbol, orderId?.ToString() ?? "(null)", newTriggerPrice, newSize ?? "(null)");

            var response = await PostSigned<BitgetUsdtFuturesModifyPlanOrderRequest, BitgetOrderResultData>(
                StringCache.GetString447(), request, credentials, cancellationToken);

            var receivedAt = DateTimeOffset.UtcNow;
            var parsedOrderId = ParseOrderId(response.Data?.OrderId);
            var resultOrderId = parsedOrderId > 0 ? parsedOrderId : orderId.GetValueOrDefault();
            var resultClientOrderId = !string.IsNullOrEmpty(response.Data?.ClientOid)
                ? response.Data!.ClientOid!
                : clientOrderId ?? string.Empty;

            Logger.LogInformation(
                "[UsdtFuturesOrderExecution] Modify (over/TP-SL, modifyPlanOrder) 성공. OrderId={OrderId} ClientOrderId={ClientOrderId}",
                resultOrderId, resultClientOrderId);

            return OrderModifyResult.Succeeded(resultOrderId, resultClientOrderId, receivedAt);
        }
        catch (BitgetApiException bitgetEx)
        {
            Logger.LogWarning(
                "[UsdtFuturesOrderExecution] Modify(over/TP-SL, modifyPlanOrder) API 예외. Code={Code} Message={Message}",
                bitgetEx.ErrorCode, bitgetEx.ApiMessage);
            int.TryParse(bitgetEx.ErrorCode, out var code);
            return OrderModifyResult.Failed(
                bitgetEx.ApiMessage, code, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[UsdtFuturesOrderExecution] Modify(over/TP-SL, modifyPlanOrder) 예외.");
            return OrderModifyResult.Failed($"TP/SL 정정 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Only Buy and Sell map; any other value throws, and both callers run it inside a try block
    /// that turns the exception into a failed result.
    /// </summary>
    private static string MapSide(OrderSide side)
    {
        return side switch
        {
            OrderSide.Buy => StringCache.GetText21(),
            OrderSide.Sell => StringCache.GetText22(),
            _ => throw new ArgumentException($"{StringCache.GetText239()}{side}"),
        };
    }

    /// <summary>
    /// IOC, FOK and GTX each have their own text; every other value, including any enum member not
    /// listed, falls to GetText242.
    /// </summary>
    private static string MapTimeInForce(TimeInForce timeInForce)
    {
        return timeInForce switch
        {
            TimeInForce.IOC => StringCache.GetText240(),
            TimeInForce.FOK => StringCache.GetText241(),
            TimeInForce.GTX => StringCache.GetText32(),
            _ => StringCache.GetText242(),
        };
    }

    /// <summary>
    /// Uniqueness comes from the new Guid. The prefix goes first so that GetPlanTypeFromClientOid
    /// can read it from the first two characters.
    /// </summary>
    private static string BuildClientOid(string prefix)
    {
        return prefix + Guid.NewGuid().ToString(StringCache.GetText243());
    }

    /// <summary>
    /// Stop-loss types get different prefixes for Manual and for every other source. Take-profit
    /// types share one prefix regardless of source, and all other types get the empty prefix.
    /// </summary>
    private static string GenerateClientOrderIdPrefix(OrderType type, OrderIntentSource source)
    {
        switch (type)
        {
            case OrderType.StopLoss:
            case OrderType.StopLossLimit:
                return source == OrderIntentSource.Manual ? StringCache.GetText223() : StringCache.GetText224();
            case OrderType.TakeProfit:
            case OrderType.TakeProfitLimit:
                return StringCache.GetText225();
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Exactly six types are accepted; any other fails Validate with the unsupported-type message.
    /// </summary>
    private static bool IsSupportedOrderType(OrderType type)
    {
        return type switch
        {
            OrderType.Limit => true,
            OrderType.Market => true,
            OrderType.StopLoss => true,
            OrderType.StopLossLimit => true,
            OrderType.TakeProfit => true,
            OrderType.TakeProfitLimit => true,
            _ => false,
        };
    }

    /// <summary>
    /// The four stop and take-profit types. Validate uses this to add the trigger-price checks, and
    /// Execute uses it to route to the plan path.
    /// </summary>
    internal static bool IsTriggerOrderType(OrderType type)
    {
        return type switch
        {
            OrderType.StopLoss => true,
            OrderType.StopLossLimit => true,
            OrderType.TakeProfit => true,
            OrderType.TakeProfitLimit => true,
            _ => false,
        };
    }

    /// <summary>
    /// Codes Cancel treats as not found on the normal endpoint; any of them triggers the plan-order
    /// cancel, while any other code, or null, does not.
    /// </summary>
    private static bool IsCancelOrderNotFound(int? errorCode)
    {
        return errorCode is 22001 or 40109 or 40768 or 43001;
    }

    /// <summary>
    /// Compares the first two characters of the client id with two prefixes. The algorithm
    /// stop-loss prefix maps to the GetText226 plan type PlaceTpslOrder sends, and the take-profit
    /// prefix maps to GetText227. Anything else, including the manual stop-loss prefix, an empty
    /// prefix or an id shorter than two characters, gets GetText44.
    /// </summary>
    private static string GetPlanTypeFromClientOid(string? clientOid)
    {
        if (string.IsNullOrEmpty(clientOid) || clientOid.Length < 2)
        {
            return StringCache.GetText44();
        }

        var prefix = clientOid.Substring(0, 2);
        if (prefix == StringCache.GetText224())
        {
            return StringCache.GetText226();
        }

        if (prefix == StringCache.GetText225())
        {
            return StringCache.GetText227();
        }

        return StringCache.GetText44();
    }

    /// <summary>
    /// Example: 1.23456 at precision 3 gives factor 1000; 1234.56 truncates to 1234, and dividing
    /// back gives 1.234. Precision 0 or below truncates to a whole number, so 0.7 becomes 0.
    /// Truncation moves toward zero.
    /// </summary>
    private static decimal TruncateToPrecision(decimal value, int precision)
    {
        if (precision <= 0)
        {
            return Math.Truncate(value);
        }

        var factor = (decimal)Math.Pow(10d, precision);
        return Math.Truncate(value * factor) / factor;
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator as a dot whatever the machine's culture is,
    /// for quantities and prices alike.
    /// </summary>
    private static string FormatDecimal(decimal value)
    {
        return value.ToString(StringCache.GetText244(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null, empty, non-numeric or out-of-range text all give 0, which every caller treats as no id
    /// and replaces with a fallback where it has one.
    /// </summary>
    private static long ParseOrderId(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0L;
        }

        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L;
    }

    /// <summary>
    /// Shared by all three placement paths. A response with no Data counts as a failure with no API
    /// code, even though the call itself returned. Otherwise the result is a success with the
    /// parsed order id (0 if unparseable) and the exchange's client id, or the one sent when that
    /// is empty. The third and fourth arguments are always a fixed cached text and 0m.
    /// </summary>
    private OrderExecutionResult MapPlaceOrderResult(
        BitgetApiResponse<BitgetOrderResultData> response,
        string clientOid,
        DateTimeOffset receivedAt)
    {
        if (response.Data == null)
        {
            Logger.LogWarning(StringCache.GetText245(), response.Code);
            return OrderExecutionResult.Failed(StringCache.GetText246(), null, receivedAt);
        }

        var orderId = ParseOrderId(response.Data.OrderId);
        var resultClientOrderId = string.IsNullOrEmpty(response.Data.ClientOid) ? clientOid : response.Data.ClientOid;

        Logger.LogInformation(StringCache.GetText247(), orderId, resultClientOrderId);

        return OrderExecutionResult.Succeeded(orderId, resultClientOrderId, StringCache.GetText248(), 0m, receivedAt);
    }
}
