/*
 * Places, cancels and modifies Bitget spot orders through signed POST calls made with credentials
 * read from credential storage under the exchange id. Execute validates an OrderIntent and then
 * routes the four stop and take-profit types to the plan (trigger) endpoint and every other type
 * to the regular place endpoint. Cancel and Modify first call the regular spot endpoint, and only
 * when that fails with one of the not-found codes do they retry against the plan-order endpoint.
 * Each private exchange helper catches exceptions and turns them into failed result objects.
 * Client order ids are a type prefix plus a new GUID, and a cancel-replace carries a recognised
 * prefix over to the new id.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.Dto;
using TradeSystem.Services.Bitget.Spot.Trading.Dto;
using CoreOrderSide = TradeSystem.Core.UserData.OrderSide;
using CoreOrderType = TradeSystem.Core.UserData.OrderType;
using CoreTimeInForce = TradeSystem.Core.UserData.TimeInForce;

namespace TradeSystem.Services.Bitget.Spot.Trading;

/// <summary>
/// Bitget spot order execution service.
/// Handles order placement, cancellation and modification for spot orders.
/// </summary>
public sealed class BitgetSpotOrderExecutionService : BitgetAuthenticatedHttpService, IOrderExecutionService
{
    /// <summary>
    /// Credentials are read from this store on every public call and are never cached in this
    /// class, so updated keys take effect on the next order.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;

    /// <summary>
    /// Also used as the lookup key for credentials in Execute, Cancel and Modify.
    /// </summary>
    public string ExchangeId => BitgetConstants.ExchangeId;
    public MarketType MarketType => MarketType.Spot;
    protected override string MarketTypeLabel => BitgetConstants.MarketType.Spot;

    public BitgetSpotOrderExecutionService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BitgetSpotOrderExecutionService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        Logger.LogInformation("BitgetSpotOrderExecutionService created");
    }

    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        // Nullable fields are formatted with the invariant culture, or logged as "NULL", so the
        // log does not change with the host locale.
        Logger.LogInformation(
            "Execute called: {Symbol} {Side} {Type} Qty={Qty} Price={Price} StopPrice={StopPrice} IntendedQuoteAmount={IntendedQuote} BestAskPrice={BestAsk}",
            intent.Instrument.Symbol.Value, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value,
            intent.StopPrice?.ToString(CultureInfo.InvariantCulture) ?? "NULL",
            intent.IntendedQuoteAmount?.ToString(CultureInfo.InvariantCulture) ?? "NULL",
            intent.BestAskPrice?.ToString(CultureInfo.InvariantCulture) ?? "NULL");

        // Validation runs before the credential lookup, so a malformed intent fails without
        // touching storage or the network.
        var (valid, error) = Validate(intent);
        if (!valid)
        {
            Logger.LogWarning("Validation failed: {Error}", error);
            // Every failing path in Validate returns a message, so the fallback text only covers a
            // null error.
            return OrderExecutionResult.Failed(error ?? "Validation failed");
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        // The property pattern rejects both a null credential object and one whose IsValid is
        // false.
        if (credentials is not { IsValid: true })
        {
            var authError = "API credentials not found or invalid.";
            Logger.LogWarning("Credentials unavailable: {Error}", authError);
            return OrderExecutionResult.Failed(authError);
        }

        // Limit, Market and LimitMaker go to the regular endpoint; StopLoss, StopLossLimit,
        // TakeProfit and TakeProfitLimit go to the plan endpoint.
        if (IsStopOrderType(intent.Type))
        {
            return await ExecuteTriggerOrder(intent, credentials, cancellationToken);
        }

        return await ExecutePlaceOrder(intent, credentials, cancellationToken);
    }

    /// <summary>
    /// Validates common intent fields and per-type field requirements.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        // Checks run in a fixed order and the first failing rule's message is returned, so an
        // intent with both an empty symbol and zero quantity reports only the symbol.
        if (string.IsNullOrWhiteSpace(intent.Instrument.Symbol.Value))
        {
            return (false, "Symbol is required");
        }
        // Zero and negative quantities are both rejected here, before any per-type rule runs.
        if (intent.Quantity.Value <= 0)
        {
            return (false, "Quantity must be positive");
        }
        // Only the seven types listed in IsValidOrderType pass, so any other enum value is
        // rejected before routing.
        if (!IsValidOrderType(intent.Type))
        {
            return (false, $"Order type {intent.Type} is not supported by Bitget spot API");
        }

        if (IsStopOrderType(intent.Type))
        {
            // StopPrice wins when it is set and Price is used only when StopPrice is null; with
            // StopPrice null and Price 101.5 the trigger is 101.5, but a StopPrice of 0 is not
            // null, so it is used as is and fails the check.
            var trigger = intent.StopPrice ?? intent.Price.Value;
            if (trigger <= 0) return (false, "StopPrice (or Price as fallback) is required for trigger order types");
            // Limit trigger types need a positive Price because ExecuteTriggerOrder sends it as
            // the execute price; market trigger types pass with Price 0.
            if ((intent.Type == CoreOrderType.StopLossLimit || intent.Type == CoreOrderType.TakeProfitLimit) && intent.Price.Value <= 0)
                return (false, "Price is required for StopMarket/TakeProfitMarket (market slippage anchor)");
        }
        else
        {
            // Market orders may carry Price 0, while Limit and LimitMaker need a positive price.
            // The TimeInForce check below applies only to these non-trigger types.
            if (intent.Type != CoreOrderType.Market && intent.Price.Value <= 0)
                return (false, "Price must be positive");
            if (!IsValidTimeInForce(intent.TimeInForce))
                return (false, $"TimeInForce {intent.TimeInForce} is not supported by Bitget");
        }

        return (true, null);
    }

    /// <summary>
    /// Cancels an order by orderId or clientOid.
    /// Tries spot order cancel first; if not found, falls back to spot plan order cancel.
    /// </summary>
    public async Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("Cancel called: Symbol={Symbol} OrderId={OrderId} ClientOid={ClientOid}",
            symbol, orderId?.ToString() ?? "NULL", clientOrderId ?? "NULL");

        // Argument checks come before the credential lookup, so bad input never reaches storage.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderCancelResult.Failed("Symbol is required");
        }

        // An order id or a non-empty client id is enough; when both are given, both are sent in
        // the request.
        if (!orderId.HasValue && string.IsNullOrEmpty(clientOrderId))
        {
            return OrderCancelResult.Failed("Either orderId or clientOrderId must be provided");
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is not { IsValid: true })
        {
            var authError = "API credentials not found or invalid.";
            Logger.LogWarning("Credentials unavailable: {Error}", authError);
            return OrderCancelResult.Failed(authError);
        }

        // The regular spot cancel is always tried first, even when the order may be a plan order.
        var orderResult = await CancelOrder(symbol, orderId, clientOrderId, credentials, cancellationToken);
        if (orderResult.Success)
            return orderResult;

        // Only the two codes in IsOrderNotFoundError lead to the plan retry; any other failure,
        // including an exception with no code, is returned unchanged.
        if (IsOrderNotFoundError(orderResult.ErrorCode))
        {
            Logger.LogDebug("Spot order cancel returned not-found: {Code}, trying spot plan order cancel", orderResult.ErrorCode);
            var planResult = await CancelPlanOrder(orderId, clientOrderId, credentials, cancellationToken);
            // When the plan cancel also fails, the caller gets the first (regular-order) failure
            // and its error code, not the plan one.
            return planResult.Success ? planResult : orderResult;
        }

        return orderResult;
    }

    /// <summary>
    /// Cancels a plan (trigger) order; the request holds only the ids, so the symbol checked in
    /// Cancel is not sent here.
    /// </summary>
    private async Task<OrderCancelResult> CancelPlanOrder(
        long? orderId,
        string? clientOrderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // An empty client id is sent as null, so only non-empty values reach the request.
            var request = new BitgetCancelPlanOrderRequest
            {
                OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClientOid = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null
            };

            var response = await PostSigned<BitgetCancelPlanOrderRequest, BitgetOrderResultData>(
                BitgetConstants.Endpoints.SpotPlanOrderCancel, request, credentials, cancellationToken);

            // The result timestamp is the local clock after the response arrives, not an exchange
            // time.
            var timestamp = DateTimeOffset.UtcNow;
            return BuildCancelResultFromCancelResponse(response, clientOrderId, timestamp, "spot plan order");
        }
        catch (BitgetApiException ex)
        {
            // A non-numeric or missing exchange code leaves errorCode at 0, which
            // IsOrderNotFoundError never matches.
            int.TryParse(ex.ErrorCode, out var errorCode);
            Logger.LogDebug("Spot plan cancel failed: ErrorCode={Code}, Message={Message}", ex.ErrorCode, ex.ApiMessage);
            return OrderCancelResult.Failed(ex.ApiMessage, errorCode, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Spot plan cancel failed");
            // Non-API exceptions produce a failure that carries only the message and no error
            // code, so Cancel does not fall back to the plan endpoint on them.
            return OrderCancelResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels a regular spot order by symbol plus order id and/or client id; its failures decide
    /// whether Cancel retries on the plan endpoint.
    /// </summary>
    private async Task<OrderCancelResult> CancelOrder(
        string symbol,
        long? orderId,
        string? clientOrderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            var request = new BitgetCancelOrderRequest
            {
                Symbol = symbol,
                OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClientOid = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null
            };

            var response = await PostSigned<BitgetCancelOrderRequest, BitgetOrderResultData>(
                BitgetConstants.Endpoints.SpotOrderCancel, request, credentials, cancellationToken);

            var timestamp = DateTimeOffset.UtcNow;
            return BuildCancelResultFromCancelResponse(response, clientOrderId, timestamp, "spot order");
        }
        catch (BitgetApiException ex)
        {
            int.TryParse(ex.ErrorCode, out var errorCode);
            // Logged at debug level because a not-found failure here is expected when the order is
            // a plan order and the caller retries.
            Logger.LogDebug("Spot order cancel failed: ErrorCode={Code}, Message={Message}", ex.ErrorCode, ex.ApiMessage);
            return OrderCancelResult.Failed(ex.ApiMessage, errorCode, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Spot order cancel failed");
            return OrderCancelResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Modifies an order.
    /// Trailing-stop orders go through spot plan order modify; regular orders use spot cancel-replace
    /// and fall back to spot plan order modify if the order is not found.
    /// </summary>
    public async Task<OrderModifyResult> Modify(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        CoreOrderSide side,
        ActiveOrderKind kind = ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("Modify called: Symbol={Symbol} OrderId={OrderId} ClientOid={ClientOid} NewPrice={NewPrice} Qty={Qty} Kind={Kind}",
            symbol, orderId?.ToString() ?? "NULL", clientOrderId ?? "NULL", newPrice, quantity, kind);

        // Modify checks its own arguments; it does not call Validate, so type and time-in-force
        // rules do not apply here.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderModifyResult.Failed("Symbol is required");
        }
        if (!orderId.HasValue && string.IsNullOrEmpty(clientOrderId))
        {
            return OrderModifyResult.Failed("Either orderId or clientOrderId must be provided");
        }
        if (newPrice <= 0)
        {
            return OrderModifyResult.Failed("NewPrice must be positive");
        }
        if (quantity <= 0)
        {
            return OrderModifyResult.Failed("Quantity must be positive");
        }
        // TakeProfit and StopLoss kinds are rejected before credentials are read, so no exchange
        // call is made for them.
        if (kind == ActiveOrderKind.TakeProfit || kind == ActiveOrderKind.StopLoss)
        {
            return OrderModifyResult.Failed("OCO/TPSL orders cannot be modified");
        }
        // Only Regular and PendingStop get past this point; every other kind fails with its name
        // in the message.
        if (kind != ActiveOrderKind.Regular && kind != ActiveOrderKind.PendingStop)
        {
            return OrderModifyResult.Failed($"Unsupported ActiveOrderKind for modify: {kind}");
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is not { IsValid: true })
        {
            var error = "API credentials not found or invalid.";
            Logger.LogWarning("Credentials unavailable: {Error}", error);
            return OrderModifyResult.Failed(error);
        }

        // Pending stops are plan orders, so they skip cancel-replace and go straight to plan
        // modify.
        if (kind == ActiveOrderKind.PendingStop)
        {
            return await ModifyPlanOrder(symbol, orderId, clientOrderId, newPrice, quantity, side, credentials, cancellationToken);
        }

        // Regular orders go through cancel-replace first, and a fresh client id is generated
        // inside ModifyOrder.
        var result = await ModifyOrder(symbol, orderId, clientOrderId, newPrice, quantity, credentials, cancellationToken);
        if (result.Success)
            return result;

        // Unlike Cancel, the plan-modify result is returned whether it succeeds or fails, so after
        // a fallback the caller sees the plan error, not the first one.
        if (IsOrderNotFoundError(result.ErrorCode))
        {
            Logger.LogDebug("Spot order modify returned not-found: {Code}, trying plan order modify", result.ErrorCode);
            return await ModifyPlanOrder(symbol, orderId, clientOrderId, newPrice, quantity, side, credentials, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Rewrites a plan order as a market trigger at the new price. Whatever type the plan order had
    /// before, the request sends a market order type with no execute price.
    /// </summary>
    private async Task<OrderModifyResult> ModifyPlanOrder(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        CoreOrderSide side,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // Buy triggers are sized in quote currency and sell triggers in base quantity;
            // newPrice 2.5 and quantity 4 give a buy size of "10" and a sell size of "4". Neither
            // value is truncated to instrument precision here.
            var size = side == CoreOrderSide.Buy
                ? FormatPrice(newPrice * quantity)
                : FormatPrice(quantity);

            // The new price becomes the trigger price, triggered on market price, and the side is
            // used only to choose how the size is expressed.
            var request = new BitgetModifyPlanOrderRequest
            {
                Symbol = symbol,
                OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClientOid = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null,
                TriggerPrice = FormatPrice(newPrice),
                TriggerType = BitgetConstants.TriggerType.MarketPrice,
                OrderType = BitgetConstants.OrderType.Market,
                ExecutePrice = null,
                Size = size
            };

            Logger.LogInformation(
                "Modify plan order: Symbol={Symbol} OrderId={OrderId} Side={Side} NewTriggerPrice={TriggerPrice} Size={Size} SizeMode={SizeMode}",
                symbol, orderId?.ToString() ?? "NULL", side, request.TriggerPrice, request.Size ?? "NULL",
                side == CoreOrderSide.Buy ? "BUY(quoteAmount)" : "SELL(quantity)");

            var response = await PostSigned<BitgetModifyPlanOrderRequest, BitgetOrderResultData>(
                BitgetConstants.Endpoints.SpotPlanOrderModify, request, credentials, cancellationToken);

            var timestamp = DateTimeOffset.UtcNow;
            return BuildModifyResultFromModifyResponse(response, clientOrderId, timestamp, "spot plan order");
        }
        catch (BitgetApiException ex)
        {
            int.TryParse(ex.ErrorCode, out var errorCode);
            Logger.LogWarning("Spot plan order modify failed: ErrorCode={Code}, Message={Message}", ex.ErrorCode, ex.ApiMessage);
            return OrderModifyResult.Failed(ex.ApiMessage, errorCode, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Spot plan order modify failed");
            return OrderModifyResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Performs a spot cancel-replace: the exchange swaps the order identified by orderId/clientOid
    /// for one with the new price, size and client id.
    /// </summary>
    private async Task<OrderModifyResult> ModifyOrder(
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
            // Only the three prefixes ExtractClientOidPrefix recognises are carried over, so a
            // replaced order keeps its classification; entry-prefixed, short or absent ids give an
            // empty prefix and the new id is a bare GUID.
            var clientPrefix = ExtractClientOidPrefix(clientOrderId ?? string.Empty);
            var newClientOid = BuildClientOrderId(clientPrefix);

            var request = new BitgetCancelReplaceOrderRequest
            {
                Symbol = symbol,
                OrderId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClientOid = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null,
                Price = FormatPrice(newPrice),
                Size = FormatPrice(quantity),
                NewClientOid = newClientOid
            };

            var response = await PostSigned<BitgetCancelReplaceOrderRequest, BitgetOrderResultData>(
                BitgetConstants.Endpoints.SpotModify, request, credentials, cancellationToken);

            var timestamp = DateTimeOffset.UtcNow;
            // The new client id is the fallback, so the result reports the replacement order's id
            // even when the exchange does not echo one.
            return BuildModifyResultFromModifyResponse(response, newClientOid, timestamp, "spot cancel-replace");
        }
        catch (BitgetApiException ex)
        {
            int.TryParse(ex.ErrorCode, out var errorCode);
            Logger.LogDebug("Spot order modify failed: ErrorCode={Code}, Message={Message}", ex.ErrorCode, ex.ApiMessage);
            return OrderModifyResult.Failed(ex.ApiMessage, errorCode, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Spot order modify failed");
            return OrderModifyResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns a place or plan-place response into an execution result; a success here means only
    /// that the exchange accepted the order, not that it filled.
    /// </summary>
    private OrderExecutionResult BuildExecutionResultFromOrderResponse(
        BitgetApiResponse<BitgetOrderResultData> response,
        string clientOid,
        DateTimeOffset timestamp,
        string operationLabel)
    {
        var data = response.Data;
        // A response without data is a failure with a null error code, so no caller treats it as
        // not-found.
        if (data is null)
        {
            return OrderExecutionResult.Failed($"Bitget API error: {operationLabel} returned no data", null, timestamp);
        }

        // ParseOrderId yields 0 when the exchange id is missing or not numeric, so a success can
        // carry order id 0.
        var orderId = ParseOrderId(data.OrderId);
        // The exchange-echoed client id is preferred; the locally generated one is used only when
        // the echo is empty.
        var actualClientOid = !string.IsNullOrEmpty(data.ClientOid) ? data.ClientOid : clientOid;
        Logger.LogInformation("{Op} succeeded: OrderId={OrderId}, ClientOid={ClientOid}", operationLabel, data.OrderId, actualClientOid);

        return OrderExecutionResult.Succeeded(orderId, actualClientOid, BitgetConstants.OrderStatus.PendingTrade, 0, timestamp);
    }

    /// <summary>
    /// Shared by both cancel paths; the label names the endpoint in the log and in the no-data
    /// error.
    /// </summary>
    private OrderCancelResult BuildCancelResultFromCancelResponse(
        BitgetApiResponse<BitgetOrderResultData> response,
        string? fallbackClientOid,
        DateTimeOffset timestamp,
        string operationLabel)
    {
        var data = response.Data;
        if (data is null)
        {
            return OrderCancelResult.Failed($"Bitget API error: {operationLabel} returned no data", null, timestamp);
        }

        var orderId = ParseOrderId(data.OrderId);
        // When neither the response nor the caller supplied a client id, an empty string is
        // reported instead of null.
        var clientOrderId = string.IsNullOrEmpty(data.ClientOid) ? fallbackClientOid ?? string.Empty : data.ClientOid;
        Logger.LogInformation("{Op} cancelled: OrderId={OrderId}, ClientOid={ClientOid}", operationLabel, data.OrderId, clientOrderId);

        return OrderCancelResult.Succeeded(orderId, clientOrderId, timestamp);
    }

    /// <summary>
    /// Shared by cancel-replace and plan modify; for cancel-replace the fallback is the new client
    /// id, for plan modify it is the caller's original id.
    /// </summary>
    private OrderModifyResult BuildModifyResultFromModifyResponse(
        BitgetApiResponse<BitgetOrderResultData> response,
        string? fallbackClientOid,
        DateTimeOffset timestamp,
        string operationLabel)
    {
        var data = response.Data;
        if (data is null)
        {
            return OrderModifyResult.Failed($"Bitget API error: {operationLabel} returned no data", null, timestamp);
        }

        var orderId = ParseOrderId(data.OrderId);
        var clientOrderId = string.IsNullOrEmpty(data.ClientOid) ? fallbackClientOid ?? string.Empty : data.ClientOid;
        Logger.LogInformation("{Op} modified: OrderId={OrderId}, ClientOid={ClientOid}", operationLabel, data.OrderId, clientOrderId);

        return OrderModifyResult.Succeeded(orderId, clientOrderId, timestamp);
    }

    /// <summary>
    /// These two codes are the only ones that trigger the plan-endpoint fallback in Cancel and
    /// Modify; null and 0 never match.
    /// </summary>
    private static bool IsOrderNotFoundError(int? errorCode) =>
        errorCode is 22001 or 43001;

    /// <summary>
    /// Used by both Validate and Execute, so the rules checked and the endpoint chosen always agree
    /// on which types are triggers.
    /// </summary>
    internal static bool IsStopOrderType(CoreOrderType orderType) =>
        orderType == CoreOrderType.StopLossLimit ||
        orderType == CoreOrderType.StopLoss ||
        orderType == CoreOrderType.TakeProfitLimit ||
        orderType == CoreOrderType.TakeProfit;

    /// <summary>
    /// LimitMaker is accepted and sent as a limit order with post-only force by ExecutePlaceOrder.
    /// </summary>
    private static bool IsValidOrderType(CoreOrderType orderType) => orderType is
        CoreOrderType.Limit or
        CoreOrderType.Market or
        CoreOrderType.LimitMaker or
        CoreOrderType.StopLossLimit or
        CoreOrderType.StopLoss or
        CoreOrderType.TakeProfitLimit or
        CoreOrderType.TakeProfit;

    /// <summary>
    /// GTX passes validation and maps to the same post-only force as LimitMaker.
    /// </summary>
    private static bool IsValidTimeInForce(CoreTimeInForce timeInForce) => timeInForce is
        CoreTimeInForce.GTC or
        CoreTimeInForce.IOC or
        CoreTimeInForce.FOK or
        CoreTimeInForce.GTX;

    /// <summary>
    /// An undefined side throws; every caller runs inside a try block, so this ends as a "Request
    /// failed" result rather than an escaping exception.
    /// </summary>
    private static string MapOrderSide(CoreOrderSide side) => side switch
    {
        CoreOrderSide.Buy => BitgetConstants.OrderSide.Buy,
        CoreOrderSide.Sell => BitgetConstants.OrderSide.Sell,
        _ => throw new ArgumentException($"Unknown order side: {side}")
    };

    /// <summary>
    /// Market orders send no force, and LimitMaker is always post-only whatever the intent's
    /// TimeInForce. Any TimeInForce outside the four listed falls back to GTC, which can happen
    /// only on the trigger path because Validate does not check TimeInForce there.
    /// </summary>
    private static string? MapOrderForce(CoreOrderType orderType, CoreTimeInForce timeInForce) =>
        orderType switch
        {
            CoreOrderType.Market => null,
            CoreOrderType.LimitMaker => BitgetConstants.TimeInForce.PostOnly,
            _ => timeInForce switch
            {
                CoreTimeInForce.GTC => BitgetConstants.TimeInForce.GoodTillCancel,
                CoreTimeInForce.IOC => BitgetConstants.TimeInForce.ImmediateOrCancel,
                CoreTimeInForce.FOK => BitgetConstants.TimeInForce.FillOrKill,
                CoreTimeInForce.GTX => BitgetConstants.TimeInForce.PostOnly,
                _ => BitgetConstants.TimeInForce.GoodTillCancel
            }
        };

    /// <summary>
    /// Returns either a formatted size or an error message, never both; a null size tells the
    /// caller to fail with the message.
    /// </summary>
    private (string? Size, string? Error) ResolveOrderSize(OrderIntent intent)
    {
        // Quantity is truncated rather than rounded, so 1.23456 at precision 3 becomes 1.234 and
        // never rounds up past the requested amount.
        var baseQty = TruncateDecimal(intent.Quantity.Value, intent.Instrument.QuantityPrecision);

        // Buy-market: quoteSize required by Bitget; fall back to BestAsk × qty when amount unset.
        if (intent.Type == CoreOrderType.Market && intent.Side == CoreOrderSide.Buy)
        {
            var quoteAmount = intent.IntendedQuoteAmount;
            // The best ask is used only when no quote amount was given; with baseQty 0.5, ask
            // 30000.123 and quote precision 2, 15000.0615 truncates to 15000.06.
            if (quoteAmount is null && intent.BestAskPrice is > 0)
            {
                // When the instrument has no quote precision, 8 decimal places are used.
                var quotePrecision = intent.Instrument.QuotePrecision ?? 8;
                quoteAmount = TruncateDecimal(baseQty * intent.BestAskPrice.Value, quotePrecision);
                Logger.LogInformation(
                    "buy-market size computed: baseQty={BaseQty}, bestAsk={BestAsk}, quoteAmount={QuoteAmount}, quotePrecision={QuotePrecision}, fromInstrument={FromInstrument}",
                    baseQty, intent.BestAskPrice.Value, quoteAmount, quotePrecision, intent.Instrument.QuotePrecision.HasValue);
            }

            // A quote amount that is missing, zero or negative fails. A given IntendedQuoteAmount
            // is sent as is, without truncation.
            return quoteAmount is null or <= 0
                ? (null, "Quote amount is required for buy-market orders and could not be calculated (missing BestAskPrice)")
                : (FormatPrice(quoteAmount.Value), null);
        }

        // Sells, limits and limit-makers all send the truncated base quantity.
        return (FormatPrice(baseQty), null);
    }

    private (string? Size, string? Error) ResolveTriggerOrderSize(OrderIntent intent, decimal triggerPrice)
    {
        var baseQty = TruncateDecimal(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
        // Only the two market-style trigger types need a quote-sized buy; limit triggers always
        // use base quantity.
        var isMarketTrigger = intent.Type == CoreOrderType.StopLoss || intent.Type == CoreOrderType.TakeProfit;

        if (isMarketTrigger && intent.Side == CoreOrderSide.Buy)
        {
            var quotePrecision = intent.Instrument.QuotePrecision ?? 8;
            // The trigger price stands in for the best ask here; baseQty 2, trigger 1.23456789 and
            // precision 4 give 2.46913578, which truncates to 2.4691.
            var quoteAmount = intent.IntendedQuoteAmount ?? TruncateDecimal(baseQty * triggerPrice, quotePrecision);
            // A zero or negative amount, whether given or computed from a zero quantity or price,
            // is rejected before anything is sent.
            if (quoteAmount <= 0)
                return (null, "IntendedQuoteAmount (quote amount) is required for buy-side TakeProfit trigger orders");

            Logger.LogInformation(
                "trigger buy-side market size computed: quoteAmount={QuoteAmount}, triggerPrice={TriggerPrice}, quotePrecision={QuotePrecision}, fromInstrument={FromInstrument}",
                quoteAmount, triggerPrice, quotePrecision, intent.Instrument.QuotePrecision.HasValue);
            return (FormatPrice(quoteAmount), null);
        }

        return (FormatPrice(baseQty), null);
    }

    private async Task<OrderExecutionResult> ExecutePlaceOrder(
        OrderIntent intent,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            var symbol = intent.Instrument.Symbol.Value;
            var side = MapOrderSide(intent.Side);
            // Every non-market type, LimitMaker included, is sent as a limit order; post-only
            // behaviour comes only from the force value.
            var orderType = intent.Type == CoreOrderType.Market
                ? BitgetConstants.OrderType.Market
                : BitgetConstants.OrderType.Limit;
            var force = MapOrderForce(intent.Type, intent.TimeInForce);
            var (size, sizeError) = ResolveOrderSize(intent);
            // Sizing failures return before a client id is generated or any request is sent.
            if (size is null)
            {
                return OrderExecutionResult.Failed(sizeError ?? "Failed to resolve order size");
            }

            // Each call generates a new GUID, so calling Execute again with the same intent
            // produces a separate client id and a separate order.
            var clientOid = BuildClientOrderId(ResolveClientOidPrefix(intent.Type, intent.Source));

            var request = new BitgetPlaceOrderRequest
            {
                Symbol = symbol,
                Side = side,
                OrderType = orderType,
                Force = force,
                Price = intent.Type == CoreOrderType.Market ? null : FormatPrice(intent.Price.Value),
                Size = size,
                ClientOid = clientOid
            };
            Logger.LogInformation("Placing spot order: {Symbol} {Side} {OrderType} Force={Force} Price={Price} Size={Size} Client={Client}",
                symbol, side, orderType, force ?? "NULL", request.Price ?? "NULL", size, clientOid);

            var response = await PostSigned<BitgetPlaceOrderRequest, BitgetOrderResultData>(
                BitgetConstants.Endpoints.OrderPlace, request, credentials, cancellationToken);

            var timestamp = DateTimeOffset.UtcNow;
            // The locally generated id is passed in so the result still names the order when the
            // response omits its client id.
            return BuildExecutionResultFromOrderResponse(response, clientOid, timestamp, "Order");
        }
        catch (BitgetApiException ex)
        {
            Logger.LogWarning("Order API error: ErrorCode={Code}, Message={Message}", ex.ErrorCode, ex.ApiMessage);
            int.TryParse(ex.ErrorCode, out var errorCode);
            return OrderExecutionResult.Failed(ex.ApiMessage, errorCode, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Order execution failed");
            return OrderExecutionResult.Failed($"Request failed: {ex.Message}");
        }
    }

    private async Task<OrderExecutionResult> ExecuteTriggerOrder(
        OrderIntent intent,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            var symbol = intent.Instrument.Symbol.Value;
            var side = MapOrderSide(intent.Side);
            // Uses the same StopPrice-then-Price fallback as Validate, so the trigger sent is the
            // one that was validated.
            var triggerPrice = intent.StopPrice ?? intent.Price.Value;
            var (size, sizeError) = ResolveTriggerOrderSize(intent, triggerPrice);
            if (size is null)
            {
                return OrderExecutionResult.Failed(sizeError ?? "Failed to resolve order size");
            }

            var isLimit = intent.Type == CoreOrderType.StopLossLimit || intent.Type == CoreOrderType.TakeProfitLimit;
            var orderType = isLimit ? BitgetConstants.OrderType.Limit : BitgetConstants.OrderType.Market;
            // Only limit triggers get an execute price; Validate has already required a positive
            // Price for them.
            var executePrice = isLimit ? FormatPrice(intent.Price.Value) : null;

            var clientOid = BuildClientOrderId(ResolveClientOidPrefix(intent.Type, intent.Source));

            // Force is set only for limit triggers and is mapped as a plain Limit, so the intent's
            // TimeInForce decides it; market triggers send no force.
            var request = new BitgetPlacePlanOrderRequest
            {
                Symbol = symbol,
                Side = side,
                TriggerPrice = FormatPrice(triggerPrice),
                TriggerType = BitgetConstants.TriggerType.MarketPrice,
                OrderType = orderType,
                ExecutePrice = executePrice,
                Size = size,
                ClientOid = clientOid,
                Force = orderType == BitgetConstants.OrderType.Limit ? MapOrderForce(CoreOrderType.Limit, intent.TimeInForce) : null
            };

            Logger.LogInformation(
                "Placing spot trigger order: {Symbol} {Side} Trigger={Trigger} Type={Type} Execute={Execute} Size={Size} Client={Client}",
                symbol, side, request.TriggerPrice, orderType, executePrice ?? "NULL", size, clientOid);

            var response = await PostSigned<BitgetPlacePlanOrderRequest, BitgetOrderResultData>(
                BitgetConstants.Endpoints.SpotPlanOrderPlace, request, credentials, cancellationToken);

            var timestamp = DateTimeOffset.UtcNow;
            return BuildExecutionResultFromOrderResponse(response, clientOid, timestamp, "Trigger order");
        }
        catch (BitgetApiException ex)
        {
            Logger.LogWarning("Trigger order API error: ErrorCode={Code}, Message={Message}", ex.ErrorCode, ex.ApiMessage);
            int.TryParse(ex.ErrorCode, out var errorCode);
            return OrderExecutionResult.Failed(ex.ApiMessage, errorCode, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Trigger order execution failed");
            return OrderExecutionResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds Bitget clientOid with embedded intent prefix.
    /// </summary>
    private static string BuildClientOrderId(string prefix = "")
    {
        // The "N" format gives 32 hex digits with no hyphens, so the id is the prefix followed by
        // those 32 characters.
        return prefix + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Entry is the only prefix ExtractClientOidPrefix does not recognise, so cancel-replace drops
    /// it from replaced entry orders.
    /// </summary>
    private static string ResolveClientOidPrefix(CoreOrderType orderType, OrderIntentSource source)
    {
        // Stop types with an Algorithm source get the trailing-stop prefix. Take-profit types ignore
        // the source.
        return orderType switch
        {
            CoreOrderType.StopLossLimit or CoreOrderType.StopLoss =>
                source == OrderIntentSource.Algorithm
                    ? BitgetConstants.ClientOidPrefix.TrailingStop
                    : BitgetConstants.ClientOidPrefix.StopLimit,
            CoreOrderType.TakeProfitLimit or CoreOrderType.TakeProfit =>
                BitgetConstants.ClientOidPrefix.TakeProfitLimit,
            _ => BitgetConstants.ClientOidPrefix.Entry
        };
    }

    private static string ExtractClientOidPrefix(string clientOrderId)
    {
        // Only the first two characters are compared, so only a prefix exactly two characters long
        // can be carried over.
        if (string.IsNullOrEmpty(clientOrderId) || clientOrderId.Length < 2) return string.Empty;
        var prefix = clientOrderId[..2];
        return prefix == BitgetConstants.ClientOidPrefix.StopLimit ||
               prefix == BitgetConstants.ClientOidPrefix.TrailingStop ||
               prefix == BitgetConstants.ClientOidPrefix.TakeProfitLimit
            ? prefix
            : string.Empty;
    }

    private static decimal TruncateDecimal(decimal value, int scale)
    {
        // Zero or negative scale truncates to a whole number, for example 7.9 becomes 7.
        if (scale <= 0) return Math.Truncate(value);
        // Truncation goes toward zero, so -1.2349 at scale 3 becomes -1.234 and 1.2349 becomes
        // 1.234.
        var multiplier = (decimal)Math.Pow(10, scale);
        return Math.Truncate(value * multiplier) / multiplier;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the host locale is. The format
    /// drops trailing zeros and never uses exponent notation, so 1.2300m becomes "1.23" and
    /// 0.0000012m "0.0000012".
    /// </summary>
    private static string FormatPrice(decimal value)
        => value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty and non-numeric ids all map to 0, so callers cannot tell a missing id from one
    /// that failed to parse.
    /// </summary>
    private static long ParseOrderId(string? orderIdStr)
    {
        if (string.IsNullOrEmpty(orderIdStr))
            return 0;
        return long.TryParse(orderIdStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }
}
