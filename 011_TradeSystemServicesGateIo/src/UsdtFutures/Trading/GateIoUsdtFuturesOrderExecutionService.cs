/*
 * Places orders on GateIo USDT futures and holds the dependencies and shared state for the whole
 * service, including Modify and Cancel. Execute validates the intent, loads credentials and checks
 * the account mode; hedge mode and a missing futures wallet are refused. It then sends either a
 * plain order to the orders endpoint or a price-triggered {initial,trigger} envelope to the
 * price-orders endpoint. Ids of accepted conditional orders go into the conditional registry,
 * which Cancel and Modify consult to choose the endpoint. ParseOrderResult turns a plain order
 * reply, counted in contracts, into a filled quantity and a status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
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
using TradeSystem.Services.GateIo.UsdtFutures.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.Trading;

/// <summary>
/// Exchange-side order execution (place / modify / cancel) for GateIo.Futures.
/// </summary>
public sealed partial class GateIoUsdtFuturesOrderExecutionService : IOrderExecutionService
{
    /// <summary>
    /// Used by place, amend and cancel of regular orders; conditional orders use PriceOrdersPath
    /// instead.
    /// </summary>
    private const string OrdersPath = "/futures/usdt/orders";
    private const string PriceOrdersPath = "/futures/usdt/price_orders";
    /// <summary>
    /// Inserted into user-facing error keys, not sent to the exchange.
    /// </summary>
    private const string ExchangeLabel = "Gate";

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Maps a conditional order id to its ActiveOrderKind. Execute and Modify fill it, and Cancel
    /// and Modify read it for routing.
    /// </summary>
    private readonly GateIoConditionalOrderRegistry _registry;
    /// <summary>
    /// In this document it is only warmed up in Execute; the contract size used for parsing comes
    /// from the instrument.
    /// </summary>
    private readonly GateIoContractSizeCache _contractSizes;
    /// <summary>
    /// Cached account mode. It is invalidated when the exchange reports a missing futures account.
    /// </summary>
    private readonly GateIoUsdtFuturesAccountModeCache _accountMode;
    private readonly ILogger<GateIoUsdtFuturesOrderExecutionService> _logger;

    /// <summary>Id биржи.</summary>
    public string ExchangeId => "GateIo";

    /// <summary>Рынок.</summary>
    public MarketType MarketType => MarketType.Futures;

    /// <summary>Id ордеров, по которым сейчас идёт перенос (Modify): повторный перенос того же ордера отклоняется, пока первый не завершён.</summary>
    private readonly ConcurrentDictionary<long, byte> _modifyInFlight = new();

    /// <summary>
    /// Создаёт службу исполнения для GateIo.Futures.
    /// </summary>
    public GateIoUsdtFuturesOrderExecutionService(
        GateIoAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        GateIoConditionalOrderRegistry registry,
        GateIoContractSizeCache contractSizes,
        GateIoUsdtFuturesAccountModeCache accountMode,
        ILogger<GateIoUsdtFuturesOrderExecutionService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _registry = registry;
        _contractSizes = contractSizes;
        _accountMode = accountMode;
        _logger = logger;
    }

    /// <summary>
    /// Проверяет параметры перед отправкой.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        // Checks run in order and the first failure is returned, so a missing symbol hides every
        // other error.
        Symbol symbol = intent.Instrument.Symbol;
        if (string.IsNullOrEmpty(symbol.Value))
            return (false, "Trading.Error.SymbolMissing");

        if (!IsSupportedOrderType(intent.Type))
            return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported", intent.Type, "Gate Futures"));

        if (intent.Quantity.Value <= 0m)
            return (false, "Trading.Error.VolumeZero");

        // Market, StopLoss and TakeProfit need no limit price; only these four types must
        // carry a positive Price.
        bool needsPrice = intent.Type is OrderType.Limit or OrderType.StopLossLimit or OrderType.TakeProfitLimit or OrderType.LimitMaker;
        if (needsPrice && intent.Price.Value <= 0m)
            return (false, "Trading.Error.PriceZero");

        // StopPrice takes priority and Price is the fallback. For example, a StopLoss with no
        // StopPrice and Price 0 fails here with TriggerPriceZero.
        if (IsConditionalOrderType(intent.Type)
            && (intent.StopPrice ?? intent.Price.Value) <= 0m)
            return (false, "Trading.Error.TriggerPriceZero");

        return (true, null);
    }

    private static bool IsSupportedOrderType(OrderType type)
    {
        return type is OrderType.Market or OrderType.Limit
            or OrderType.StopLoss or OrderType.StopLossLimit
            or OrderType.TakeProfit or OrderType.TakeProfitLimit
            or OrderType.LimitMaker;
    }

    private static bool IsConditionalOrderType(OrderType type)
    {
        return type is OrderType.StopLoss or OrderType.StopLossLimit
            or OrderType.TakeProfit or OrderType.TakeProfitLimit;
    }

    /// <summary>
    /// Выставляет ордер на GateIo Futures (обычный или условный через <c>/price_orders</c>).
    /// </summary>
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        string symbol = intent.Instrument.Symbol.Value;
        _logger.LogInformation(
            "[Service] [GateIo] [Futures] [Trading] Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} Stop={Stop} Source={Source} ReduceOnly={RO}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value, intent.StopPrice, intent.Source, intent.ReduceOnly);

        // Execute runs Validate again, so callers that skip Validate get the same checks.
        var (valid, error) = Validate(intent);
        if (!valid)
            return OrderExecutionResult.Failed(error ?? "Trading.Error.Unknown");

        ExchangeCredentials? credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials == null || !credentials.IsValid)
        {
            return OrderExecutionResult.Failed(
                TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));
        }

        try
        {
            // Runs inside the try, so an exchange error while reading the mode is reported as a
            // placement failure.
            GateIoUsdtFuturesAccountModeCache.AccountMode mode = await _accountMode.GetAsync(credentials, cancellationToken);
            if (mode.WalletMissing)
            {
                return OrderExecutionResult.Failed(
                    TradingError.Key("Trading.Error.FuturesWalletMissing", ExchangeLabel));
            }
            // Only a confirmed dual (hedge) mode is refused; an unknown mode (null) is let
            // through.
            if (mode.IsDualMode == true)
                return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.HedgeModeManual", ExchangeLabel));

            // The load is started without awaiting it and with no cancellation token. Placing the
            // order does not wait for it, and any error it raises is not seen here.
            _ = _contractSizes.EnsureLoadedAsync(default);

            return IsConditionalOrderType(intent.Type)
                ? await ExecuteConditional(intent, symbol, credentials, cancellationToken)
                : await ExecuteRegular(intent, symbol, credentials, cancellationToken);
        }
        catch (GateIoApiException ex)
        {
            _logger.LogWarning("[Service] [GateIo] [Futures] [Trading] Ордер отклонён биржей: {Label} {Message}", ex.ErrorCode, ex.Message);
            // Clearing the cache makes the next Execute fetch the account mode again.
            if (ex.IsFuturesAccountMissing)
                _accountMode.Invalidate();
            return OrderExecutionResult.Failed(
                GateIoTradingErrors.ToMessage(ex, "Trading.Error.PlaceFailed", ExchangeLabel), ex.HttpStatus, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [Trading] Ошибка выставления ордера");
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", ex.Message));
        }
    }

    private async Task<OrderExecutionResult> ExecuteRegular(
        OrderIntent intent,
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // A quantity that converts to zero contracts or less is refused before any request is
        // made.
        decimal contracts = GateIoTradingMath.ToContracts(intent.Quantity.Value, intent.Instrument);
        if (contracts <= 0)
            return OrderExecutionResult.Failed("Trading.Error.VolumeTooSmall");

        bool isMarket = intent.Type == OrderType.Market;
        // The client id is created locally and sent as the order text. ParseOrderResult falls back
        // to it when the reply has no text.
        string clientOrderId = GateIoOrderText.NewClientOrderId(intent.Type, intent.Source);

        // The sell flag sets the sign of size, so one field carries both the amount and the side.
        var body = new Dictionary<string, object?>
        {
            ["contract"] = symbol,
            ["size"] = GateIoTradingMath.FormatSignedSize(contracts, intent.Side == OrderSide.Sell),
            // Market: price=0 + tif=ioc.
            ["price"] = isMarket ? "0" : GateIoTradingMath.Price(intent.Price.Value),
            ["tif"] = isMarket ? "ioc" : ConvertTimeInForce(intent),
            ["text"] = GateIoOrderText.ToText(clientOrderId)
        };
        // reduce_only is sent only when it is true; otherwise the exchange default applies.
        if (intent.ReduceOnly)
            body["reduce_only"] = true;

        using var root = await _http.PostAsync(
            OrdersPath,
            query: null,
            jsonBody: GateIoTradingMath.ToJson(body),
            credentials, cancellationToken);
        // The instrument's contract size converts filled contracts back into quantity.
        return ParseOrderResult(root.RootElement, clientOrderId, intent.Instrument.ContractSize);
    }

    /// <summary>
    /// Price-triggered order на <c>/futures/usdt/price_orders</c>: конверт <c>{initial,trigger}</c>.
    /// Защитные стопы (SL/TP) — маркет-close (<c>close=true</c>, size=0, tif=ioc, price=0): закрывают
    /// позицию целиком. Прочие условные — ордер с размером, rule по <see cref="GateIoConditionalKind.RuleForPending"/>.
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteConditional(
        OrderIntent intent,
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Same fallback as in Validate, which has already made sure this value is positive.
        decimal triggerPrice = intent.StopPrice ?? intent.Price.Value;
        // Protective stops привязаны к позиции: StopLoss → stop-loss, TakeProfit → take-profit.
        bool isPositionStop = intent.Source == OrderIntentSource.Algorithm
            && intent.Type is OrderType.StopLoss or OrderType.TakeProfit;
        ActiveOrderKind kind = isPositionStop
            ? (intent.Type == OrderType.TakeProfit ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss)
            : ActiveOrderKind.PendingStop;

        Dictionary<string, object?> initial;
        Dictionary<string, object?> trigger;
        if (isPositionStop)
        {
            // Size 0 with close=true closes the whole position at the trigger, whatever quantity
            // the intent carries.
            initial = new Dictionary<string, object?>
            {
                ["contract"] = symbol,
                ["size"] = 0,
                ["price"] = "0",
                ["close"] = true,
                ["tif"] = "ioc"
            };
            // The rule comes from the stop kind and side. This differs from the pending branch,
            // where the current bid and ask help choose the direction.
            trigger = new Dictionary<string, object?>
            {
                ["strategy_type"] = 0,
                ["price_type"] = 1,
                ["price"] = GateIoTradingMath.Price(triggerPrice),
                ["rule"] = RuleCode(GateIoConditionalKind.RuleFor(kind, intent.Side))
            };
        }
        else
        {
            // Pending conditional orders carry a real size, so the same zero-contract check as for
            // regular orders applies.
            decimal contracts = GateIoTradingMath.ToContracts(intent.Quantity.Value, intent.Instrument);
            if (contracts <= 0)
                return OrderExecutionResult.Failed("Trading.Error.VolumeTooSmall");

            // Limit variants rest at their limit price with gtc; the others execute at market with
            // price 0 and ioc.
            bool isLimit = intent.Type is OrderType.StopLossLimit or OrderType.TakeProfitLimit;
            initial = new Dictionary<string, object?>
            {
                ["contract"] = symbol,
                ["size"] = GateIoTradingMath.SignedSize(contracts, intent.Side == OrderSide.Sell),
                ["price"] = isLimit ? GateIoTradingMath.Price(intent.Price.Value) : "0",
                ["tif"] = isLimit ? "gtc" : "ioc"
            };
            if (intent.ReduceOnly)
                initial["reduce_only"] = true;

            // The rule is chosen from the side, the trigger price and the current best bid and
            // ask.
            trigger = new Dictionary<string, object?>
            {
                ["strategy_type"] = 0,
                ["price_type"] = 0, // last trade price
                ["price"] = GateIoTradingMath.Price(triggerPrice),
                ["rule"] = RuleCode(GateIoConditionalKind.RuleForPending(intent.Side, triggerPrice, intent.BestBidPrice, intent.BestAskPrice))
            };
        }

        var body = new Dictionary<string, object?> { ["initial"] = initial, ["trigger"] = trigger };

        using var root = await _http.PostAsync(
            PriceOrdersPath,
            query: null,
            jsonBody: GateIoTradingMath.ToJson(body),
            credentials, cancellationToken);

        // The registry entry is written only after a positive id comes back, so a rejected post
        // leaves no trace in it.
        long id = GateIoTradingMath.ReadId(root.RootElement);
        if (id <= 0)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "price_orders"));

        _registry.Set(MarketType.Futures, symbol, id, kind);
        _logger.LogInformation("[Service] [GateIo] [Futures] [Trading] Условный ордер поставлен: {Symbol} {Kind} id={Id} trigger={Trigger} rule={Rule} positionStop={PS}",
            symbol, kind, id, triggerPrice, trigger["rule"], isPositionStop);

        // The returned client id is the marker built from kind and id. Status is NEW and the
        // filled quantity is 0, because a trigger order has not traded yet.
        return OrderExecutionResult.Succeeded(id, GateIoOrderText.Marker(kind, id), "NEW", 0m, responseTimestamp: DateTimeOffset.UtcNow);
    }

    /// <summary>Trigger rule в REST-JSON — числовой код: 1 для "&gt;=", иначе 2 ("&lt;=").</summary>
    private static int RuleCode(string rule)
    {
        // Any string other than ">=" maps to 2. For example, "<=" gives 2, and so would an empty
        // string.
        return rule == ">=" ? 1 : 2;
    }

    /// <remarks>
    /// Фьючерс возвращает <c>size</c>/<c>left</c> в контрактах.
    /// Поэтому <c>FilledQuantity</c> для фьючерса = (<c>size</c> - <c>left</c>) × contract_size.
    /// Если ответ не вернул текст ордера — возвращаем <c>requestedClientOrderId</c>.
    /// </remarks>
    private static OrderExecutionResult ParseOrderResult(System.Text.Json.JsonElement order, string requestedClientOrderId, decimal contractSize)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        long id = GateIoTradingMath.ReadId(order);
        if (id <= 0)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "futures/orders"), responseTimestamp: now);

        string? clientOrderId = GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(order, "text"));
        if (string.IsNullOrEmpty(clientOrderId))
            clientOrderId = requestedClientOrderId;

        // Gate returns size and left in signed contracts. Absolute values are used, and a negative
        // difference is clamped to 0. Example: size -10, left -4, contract size 0.01 gives 10 and
        // 4, then 6 contracts filled and a quantity of 0.06.
        decimal abs = Math.Abs(GateIoJson.ReadDecimalOrDefault(order, "size"));   // знак = сторона
        decimal left = Math.Abs(GateIoJson.ReadDecimalOrDefault(order, "left"));
        decimal filledContracts = Math.Max(0m, abs - left);
        // A contract size of zero or less is treated as 1, so the contract count is returned as
        // the quantity.
        decimal filledQty = filledContracts * (contractSize > 0m ? contractSize : 1m);

        // A finished order counts as FILLED only when nothing is left. A finished IOC that filled
        // 6 of 10 contracts is reported CANCELED with a filled quantity of 0.06. An order that is
        // not finished is PARTIALLY_FILLED when anything has filled, and NEW otherwise.
        string status = string.Equals(GateIoJson.ReadString(order, "status") ?? "open",
                "finished", StringComparison.OrdinalIgnoreCase)
            ? (left == 0m && abs > 0m ? "FILLED" : "CANCELED")
            : (filledQty > 0m ? "PARTIALLY_FILLED" : "NEW");

        return OrderExecutionResult.Succeeded(id, clientOrderId, status, filledQty, responseTimestamp: now);
    }
}
