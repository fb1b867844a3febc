using System.Collections.Concurrent;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Common.Trading;

namespace TradeSystem.Services.Aster.Spot.Trading;

/// <summary>
/// Aster <b>Spot</b> order execution through the REST adapter
/// (<c>/api/v3/order</c>, <c>DELETE /api/v3/order</c>): limit / market placement, cancel, and order
/// <b>modification</b>. Spot has no exchange-side amend, so a modify is a cancel-then-place (there is
/// a brief window with no open order) with restore-on-failure — the accepted trade-off.
///
/// Server-side net‑quote sizing: with IntendedQuoteAmount a <i>market Buy</i>
/// is SIGNED <c>quoteOrderQty</c> (net, no UI/commission in it). This path is SIGNED,
/// unlike the platform's public market-data REST.
/// </summary>
public sealed class AsterSpotOrderExecutionService : IOrderExecutionService
{
    /// <summary>
    /// The same path serves placement (POST), state lookup (GET) and cancel (DELETE).
    /// </summary>
    private const string OrderPath = "/api/v3/order";
    private const string ExchangeLabel = "Aster";
    private const string Tag = "[Service] [Aster] [Spot] [Trading]";

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<AsterSpotOrderExecutionService> _logger;

    public string ExchangeId => ExchangeLabel;
    public MarketType MarketType => MarketType.Spot;

    // Orders with an async modify in flight — a double click must not fire two cancel/place cycles.
    private readonly ConcurrentDictionary<long, byte> _modifyInFlight = new();

    public AsterSpotOrderExecutionService(
        AsterAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        ILogger<AsterSpotOrderExecutionService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
            return (false, "Trading.Error.SymbolMissing");

        // A market buy priced in quote (signed quoteOrderQty) needs no base quantity — the executable
        // size is derived from IntendedQuoteAmount.
        bool marketBuyInQuote = intent.Type == OrderType.Market
            && intent.Side == OrderSide.Buy
            && intent.IntendedQuoteAmount is > 0;
        // A market Buy passes with a zero quantity only if IntendedQuoteAmount is positive. Any
        // other order type needs a positive base quantity.
        if (intent.Quantity.Value <= 0 && !marketBuyInQuote)
            return (false, "Trading.Error.VolumeZero");

        // Price semantics (Spot):
        //   Limit / LimitMaker      — plain `price`
        //   Stop / TakeProfit       — stopPrice (triggerable, exchange-managed)
        //   StopLimit / TakeProfitLimit — stopPrice + price (triggerable + limit)
        switch (intent.Type)
        {
            case OrderType.Limit or OrderType.LimitMaker:
                if (intent.Price.Value <= 0) return (false, "Trading.Error.PriceZero");
                break;
            case OrderType.StopLoss or OrderType.TakeProfit:
                // A pattern of `is not > 0` also rejects a null StopPrice.
                if (intent.StopPrice is not > 0) return (false, "Trading.Error.TriggerPriceZero");
                break;
            case OrderType.StopLossLimit or OrderType.TakeProfitLimit:
                if (intent.StopPrice is not > 0) return (false, "Trading.Error.TriggerPriceZero");
                if (intent.Price.Value <= 0) return (false, "Trading.Error.PriceZero");
                break;
            case OrderType.Market:
                break;
            default:
                // Any other type is rejected HERE, before any credential/network I/O.
                return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported",
                    intent.Type, ExchangeLabel));
        }

        return (true, null);
    }

    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        var symbol = intent.Instrument.Symbol.Value;
        _logger.LogInformation(
            Tag + " Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} Stop={Stop} Source={Source} Quote={Quote}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value,
            intent.StopPrice, intent.Source, intent.IntendedQuoteAmount);

        var (valid, error) = Validate(intent);
        if (!valid)
            return OrderExecutionResult.Failed(error ?? "Trading.Error.Unknown");

        // Credentials are fetched only after validation, so an invalid intent causes no storage or
        // network access.
        var credentials = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            var p = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = AsterTradingMath.Side(intent.Side),
                // Prefixed for post-reconnect grid reconciliation (our orders only).
                ["newClientOrderId"] = AsterOrderIds.NewClientOrderId(intent.Type, intent.Source)
            };
            // Sizing runs before the type switch, so a size that truncates to zero fails without
            // any request being sent.
            var sizeError = ApplySize(p, intent, isMarket: intent.Type == OrderType.Market);
            if (sizeError is not null) return OrderExecutionResult.Failed(sizeError);

            switch (intent.Type)
            {
                case OrderType.Limit:
                case OrderType.LimitMaker:
                    p["type"] = "LIMIT";
                    p["price"] = AsterTradingMath.FormatDecimal(intent.Price.Value);
                    // LimitMaker always becomes GTX whatever TimeInForce says. Any time-in-force
                    // other than GTX or IOC is sent as GTC.
                    p["timeInForce"] = intent.Type == OrderType.LimitMaker || intent.TimeInForce == TimeInForce.GTX
                        ? "GTX" // Post-Only — rejected if it would cross the book
                        : intent.TimeInForce == TimeInForce.IOC ? "IOC" : "GTC";
                    break;
                case OrderType.Market:
                    p["type"] = "MARKET";
                    break;
                case OrderType.StopLoss or OrderType.TakeProfit:
                    // Exchange conditional with a market fill; the trigger direction follows the observed book.
                    p["type"] = ConditionalMarketType(intent);
                    p["stopPrice"] = AsterTradingMath.FormatDecimal(intent.StopPrice!.Value);
                    break;
                case OrderType.StopLossLimit or OrderType.TakeProfitLimit:
                    // The limit-filled conditional types map to STOP/TAKE_PROFIT. These same names
                    // are what ModifyViaCancelPlace checks when deciding whether to carry a limit
                    // price.
                    p["type"] = intent.Type == OrderType.StopLossLimit ? "STOP" : "TAKE_PROFIT";
                    p["stopPrice"] = AsterTradingMath.FormatDecimal(intent.StopPrice!.Value);
                    p["price"] = AsterTradingMath.FormatDecimal(intent.Price.Value); // executed limit price
                    p["timeInForce"] = "GTC";
                    break;
            }

            return await Place(p, symbol, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (AsterApiException ex)
        {
            _logger.LogWarning(Tag + " Ордер отклонён биржей: {Code} {Message}", ex.Code, ex.Message);
            return OrderExecutionResult.Failed(
                AsterTradingErrors.ToMessage(ex, "Trading.Error.PlaceFailed", ExchangeLabel),
                ex.Code, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than converted into a Failed result, so callers
            // observe it as cancellation.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка выставления ордера");
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", ex.Message));
        }
    }

    /// <summary>
    /// Maps StopLoss/TakeProfit to the exchange's market-fill conditional type. StopPrice must be
    /// non-null, which Validate guarantees before Execute reaches this.
    /// </summary>
    private static string ConditionalMarketType(OrderIntent intent)
    {
        var stop = intent.StopPrice!.Value;
        var risingStop = intent.Type == OrderType.StopLoss;
        // The trigger direction is inferred from the book when a positive best price is known. For
        // example, a Buy with stop=105 and ask=100 is rising, giving STOP_MARKET, while a Buy with
        // stop=95 gives TAKE_PROFIT_MARKET. A Sell is rising when stop<=bid. Without a usable
        // price the choice falls back to the order type, where StopLoss means rising.
        if (intent.Side == OrderSide.Buy && intent.BestAskPrice is > 0m)
            risingStop = stop >= intent.BestAskPrice.Value;
        else if (intent.Side == OrderSide.Sell && intent.BestBidPrice is > 0m)
            risingStop = stop <= intent.BestBidPrice.Value;

        return risingStop ? "STOP_MARKET" : "TAKE_PROFIT_MARKET";
    }

    /// <summary>
    /// Applies order size params. Net-quote market Buy -> <c>quoteOrderQty</c> (from
    /// <see cref="OrderIntent.IntendedQuoteAmount"/>, quote precision); otherwise base
    /// <c>quantity</c> truncated to StepSize.
    /// Returns an error key when the resulting size is non-positive.
    /// </summary>
    private static string? ApplySize(Dictionary<string, string> p, OrderIntent intent, bool isMarket)
    {
        if (isMarket && intent.Side == OrderSide.Buy && intent.IntendedQuoteAmount is > 0m)
        {
            // With no quote precision on the instrument, 8 decimals is used. A positive amount
            // that truncates to zero is rejected, not sent.
            var quote = AsterTradingMath.TruncateToStepSize(
                intent.IntendedQuoteAmount.Value, intent.Instrument.QuotePrecision ?? 8);
            if (quote <= 0) return "Trading.Error.VolumeTooSmall";
            p["quoteOrderQty"] = AsterTradingMath.FormatDecimal(quote);
            return null;
        }

        var qty = AsterTradingMath.TruncateToStepSize(intent.Quantity.Value, intent.Instrument.QuantityPrecision);
        if (qty <= 0) return "Trading.Error.VolumeTooSmall";
        p["quantity"] = AsterTradingMath.FormatDecimal(qty);
        return null;
    }

    private async Task<OrderExecutionResult> Place(
        Dictionary<string, string> p, string symbol, Core.Credentials.ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(Tag + " place → {Params}",
            string.Join(" ", p.Select(kv => $"{kv.Key}={kv.Value}")));
        using var response = await _http.PostAsync(OrderPath, p, credentials, cancellationToken).ConfigureAwait(false);
        var parsed = AsterOrderResponse.Parse(response.RootElement);
        _logger.LogInformation(Tag + " place ← {Symbol} id={Id} client={Client} status={Status} executed={Exec}",
            symbol, parsed.OrderId, parsed.ClientOrderId, parsed.Status, parsed.ExecutedQty);

        // A zero or negative id is reported as EmptyResponse even though the HTTP call itself
        // succeeded.
        if (parsed.OrderId <= 0) // defensive: success without a valid id -> treat as failure
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", OrderPath));
        // Echo the REQUEST clientOrderId when the response omits or empties it —
        // otherwise ClientOrderId comes back "" and a later client-id cancel would have nothing to send.
        var clientId = string.IsNullOrEmpty(parsed.ClientOrderId)
            ? p["newClientOrderId"]
            : parsed.ClientOrderId;
        return OrderExecutionResult.Succeeded(parsed.OrderId, clientId, parsed.Status, parsed.ExecutedQty,
            DateTimeOffset.UtcNow);
    }

    public async Task<OrderCancelResult> Cancel(
        string symbol, long? orderId, string? clientOrderId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol)) return OrderCancelResult.Failed("Trading.Error.SymbolMissing");
        // Either identifier is enough. When both are given, orderId wins and the client id is not
        // sent.
        if ((orderId is not > 0) && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed("Trading.Error.OrderIdMissing");

        var credentials = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            var p = new Dictionary<string, string> { ["symbol"] = symbol };
            if (orderId is > 0) p["orderId"] = orderId.Value.ToString();
            else p["origClientOrderId"] = clientOrderId!;

            using var response = await _http.DeleteAsync(OrderPath, p, credentials, cancellationToken).ConfigureAwait(false);
            var parsed = AsterOrderResponse.Parse(response.RootElement);
            _logger.LogInformation(Tag + " cancel ← {Symbol} id={Id} client={Client} status={Status}",
                symbol, parsed.OrderId, parsed.ClientOrderId, parsed.Status);

            // Ids missing from the response fall back to the ones the caller passed, so the result
            // can carry 0 or an empty string.
            var id = parsed.OrderId > 0 ? parsed.OrderId : orderId ?? 0;
            return OrderCancelResult.Succeeded(id,
                parsed.ClientOrderId.Length > 0 ? parsed.ClientOrderId : clientOrderId ?? string.Empty,
                DateTimeOffset.UtcNow);
        }
        catch (AsterApiException ex)
        {
            // Order already gone — idempotent success.
            if (AsterTradingErrors.IsOrderGone(ex))
            {
                _logger.LogInformation(Tag + " Cancel: ордера уже нет ({Code}) — идемпотентный успех: {Symbol} id={Id}",
                    ex.Code, symbol, orderId ?? 0);
                // The returned ids are the caller's inputs only. When the cancel was by client id,
                // the order id is 0.
                return OrderCancelResult.Succeeded(orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }
            _logger.LogWarning(Tag + " Отмена отклонена биржей: {Code} {Message}", ex.Code, ex.Message);
            return OrderCancelResult.Failed(
                AsterTradingErrors.ToMessage(ex, "Trading.Error.CancelFailed", ExchangeLabel),
                ex.Code, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CancelFailed", ex.Message));
        }
    }

    public async Task<OrderModifyResult> Modify(
        string symbol, long? orderId, string? clientOrderId, decimal newPrice,
        decimal quantity, OrderSide side,
        ActiveOrderKind kind = ActiveOrderKind.Regular, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderModifyResult.Failed("Trading.Error.SymbolMissing");
        // A null or non-positive orderId fails here, because the state lookup and the guard are
        // keyed on it.
        if (!(orderId > 0))
            return OrderModifyResult.Failed("Trading.Error.OrderIdMissing");
        if (newPrice <= 0)
            return OrderModifyResult.Failed("Trading.Error.PriceZero");
        // Only resting and conditional orders can be moved.
        if (kind is not (ActiveOrderKind.Regular or ActiveOrderKind.PendingStop))
            return OrderModifyResult.Failed(
                TradingError.Key("Trading.Error.ModifyUnsupported", kind));

        var credentials = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        // The guard is taken only after validation and the credential lookup, so those early
        // returns never leave an entry behind. A second concurrent Modify for the same orderId
        // fails at once with ModifyInProgress instead of waiting, so only one cancel/place cycle
        // runs per order.
        if (!_modifyInFlight.TryAdd(orderId!.Value, 0))
            return OrderModifyResult.Failed("Trading.Error.ModifyInProgress"); // double-click guard

        try
        {
            // 1) Authoritative current state (orderId is what the row carries).
            AsterOrderResponse current;
            // State is read fresh from the exchange instead of trusting the caller's price, side
            // or quantity.
            using (var state = await _http.GetAsync(OrderPath,
                       new Dictionary<string, string> { ["symbol"] = symbol, ["orderId"] = orderId.Value.ToString() },
                       credentials, cancellationToken).ConfigureAwait(false))
            {
                current = AsterOrderResponse.Parse(state.RootElement);
            }

            // A filled order gets its own error key. Every other non-open status is passed through
            // in the message.
            if (!current.IsOpen)
                return OrderModifyResult.Failed(current.Status == "FILLED"
                    ? "Trading.Error.OrderFilled"
                    : TradingError.Key("Trading.Error.OrderNotActive", current.Status));

            // 2) No Aster "replace": cancel + place clone (brief gap, restore on failure).
            return await ModifyViaCancelPlace(symbol, current, newPrice, credentials, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (AsterApiException ex)
        {
            _logger.LogWarning(Tag + " Перенос отклонён биржей: {Code} {Message}", ex.Code, ex.Message);
            return OrderModifyResult.Failed(
                AsterTradingErrors.IsOrderGone(ex)
                    ? "Trading.Error.OrderNotFound" // already gone (filled / cancelled): nothing to move
                    : TradingError.Key("Trading.Error.ModifyRejected", $"{ex.Code}: {ex.Message}"),
                ex.Code, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка Modify");
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyFailed", ex.Message));
        }
        finally
        {
            // This runs on every exit, including success, failure, exceptions and a rethrown
            // cancellation, so the orderId can be modified again afterwards. It sits inside the
            // try that follows TryAdd, so it only removes an entry this call added.
            _modifyInFlight.TryRemove(orderId!.Value, out _);
        }
    }

    /// <summary>
    /// Cancel + place clone. The carried clientOrderId prefix marker (see
    /// <see cref="AsterOrderIds"/>) is reused for the clone so provenance survives the move.
    /// On a failed place the original is restored once from the captured state.
    /// </summary>
    private async Task<OrderModifyResult> ModifyViaCancelPlace(
        string symbol, AsterOrderResponse current, decimal newPrice,
        Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Prefix derived from the current id so the clone keeps its provenance.
        var prefix = AsterOrderIds.ExtractPrefix(current.ClientOrderId);

        // Old → new price mapping.
        var p = new Dictionary<string, string>
        {
            ["symbol"] = symbol,
            ["side"] = current.Side,
            ["type"] = current.Type,
            ["quantity"] = AsterTradingMath.FormatDecimal(current.RemainingQty)
        };
        // Quantity is the remaining quantity, so a partially filled order is re-placed only for
        // what is left. Conditional orders move their trigger, while plain limits move their
        // price.
        if (current.IsConditional)
        {
            p["stopPrice"] = AsterTradingMath.FormatDecimal(newPrice);
            if (current.Type is "STOP" or "TAKE_PROFIT")
            {
                // Preserve the stop-to-limit spread across the move: the limit price follows the
                // new trigger by the same distance.
                p["price"] = AsterTradingMath.FormatDecimal(newPrice + (current.Price - current.StopPrice));
                p["timeInForce"] = string.IsNullOrEmpty(current.TimeInForce) ? "GTC" : current.TimeInForce;
            }
        }
        else
        {
            // An empty captured timeInForce falls back to GTC so the re-placed limit still carries
            // one.
            p["price"] = AsterTradingMath.FormatDecimal(newPrice);
            p["timeInForce"] = string.IsNullOrEmpty(current.TimeInForce) ? "GTC" : current.TimeInForce;
        }

        // The restore body shares the replay-critical fields WITH the clone — including
        // the marker prefix, so a restored order is still recognised as ours.
        var restoreBody = new Dictionary<string, string>(p)
        {
            ["newClientOrderId"] = AsterOrderIds.NewClientOrderId(prefix)
        };
        // The restore body is copied from the clone body before the clone's newClientOrderId is
        // set, then reverted to the captured pre-move prices. For example, take STOP stop=100
        // price=99 moved to 110. The clone is sent with stop=110 price=109, and the restore is
        // sent with stop=100 price=99. Conditional market types carry no price key, so only
        // stopPrice is reverted for them.
        if (current.IsConditional)
            restoreBody["stopPrice"] = AsterTradingMath.FormatDecimal(current.StopPrice);
        if (restoreBody.ContainsKey("price"))
            restoreBody["price"] = AsterTradingMath.FormatDecimal(current.Price);

        // The clone and the restore each get their own fresh id from the same prefix. Both ids are
        // built before the cancel, so no id generation happens during the gap with no open order.
        p["newClientOrderId"] = AsterOrderIds.NewClientOrderId(prefix);

        // Any cancel failure aborts before the place attempt; an already-gone original propagates as not found.
        try
        {
            // Only errors other than "order gone" are caught here. An already-gone original
            // escapes to Modify's catch, which reports OrderNotFound, and no replacement is
            // placed.
            using var cancelled = await _http.DeleteAsync(OrderPath,
                new Dictionary<string, string> { ["symbol"] = symbol, ["orderId"] = current.OrderId.ToString() },
                credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (AsterApiException cancelEx) when (!AsterTradingErrors.IsOrderGone(cancelEx))
        {
            return OrderModifyResult.Failed(
                TradingError.Key("Trading.Error.ModifyCancelFailed", $"{cancelEx.Code}: {cancelEx.Message}"));
        }

        try
        {
            var placed = await Place(p, symbol, credentials, cancellationToken).ConfigureAwait(false);
            // Place reports a missing order id as a failed result rather than throwing. Both that
            // path and a thrown rejection end in one restore attempt.
            if (!placed.Success || placed.OrderId is not > 0)
            {
                await TryRestore(symbol, restoreBody, credentials, cancellationToken).ConfigureAwait(false);
                return OrderModifyResult.Failed(
                    TradingError.Key("Trading.Error.ModifyRestored", placed.ErrorMessage ?? "empty response"));
            }

            _logger.LogInformation(Tag + " Перенос: {Symbol} {OldId} → {NewId} price={Price}",
                symbol, current.OrderId, placed.OrderId, newPrice);
            // When the placed result has no client id, the id that was sent is reported.
            return OrderModifyResult.Succeeded(placed.OrderId!.Value,
                placed.ClientOrderId ?? p["newClientOrderId"], DateTimeOffset.UtcNow);
        }
        catch (AsterApiException ex)
        {
            // The replacement was rejected: try to put the original back.
            await TryRestore(symbol, restoreBody, credentials, cancellationToken).ConfigureAwait(false);
            return OrderModifyResult.Failed(
                TradingError.Key("Trading.Error.ModifyRestored", $"{ex.Code}: {ex.Message}"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Network error or timeout on the replacement: try to put the original back.
            _logger.LogError(ex, Tag + " Ошибка выставления замены при переносе: {Symbol}", symbol);
            await TryRestore(symbol, restoreBody, credentials, cancellationToken).ConfigureAwait(false);
            return OrderModifyResult.Failed(
                TradingError.Key("Trading.Error.ModifyRestored", ex.Message));
        }
    }

    /// <summary>
    /// A failed or empty restore is logged and thrown as <see cref="InvalidOperationException"/>,
    /// so Modify reports a failure instead of a restore; the order then stays off the book.
    /// </summary>
    private async Task TryRestore(string symbol, Dictionary<string, string> restoreBody,
        Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        OrderExecutionResult restored;
        try
        {
            restored = await Place(restoreBody, symbol, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception restoreEx)
        {
            _logger.LogError(restoreEx,
                Tag + " НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol} — требуется ручная постановка",
                symbol);
            throw new InvalidOperationException($"restore failed for {symbol}: {restoreEx.Message}", restoreEx);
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
}
