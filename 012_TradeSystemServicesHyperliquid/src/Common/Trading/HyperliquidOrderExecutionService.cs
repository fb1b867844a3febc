/*
 * Places, cancels and modifies Hyperliquid orders for one market kind, perp or spot, which is
 * fixed at construction, behind IOrderExecutionService. Each public call first loads credentials
 * from storage and resolves the symbol through the info client's catalog. It then builds an action
 * with HyperliquidOrderActions, sends it through the exchange client and maps exchange statuses
 * and HyperliquidApiException to error keys. Successful placements and moves register order
 * metadata with the user-data stream, so later push events report the intended type, stop price
 * and size. Modify refuses a second concurrent move of the same order id, and when the exchange
 * rejects a move and the old order is no longer open, filled or triggered, it tries to put the old
 * order back.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Hyperliquid.Common.Private;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Hyperliquid.Common.Trading;

/// <summary>
/// Исполнение ордеров в Hyperliquid — один класс на perp- и spot-рынок, различается видом рынка.
///
/// Особенности Hyperliquid, заложенные в логику:
/// - запросы к бирже подписываются и отправляются через HyperliquidExchangeClient;
/// - рыночные ордера эмулируются IOC-лимитками с проскальзыванием;
/// - стоп/тейк — триггерные ордера; стоп/тейк со вкладки позиций выставляется reduceOnly
///   с группировкой <see cref="PositionStopGrouping"/>;
/// - на spot стоп/тейк не поддерживаются.
/// </summary>
public sealed class HyperliquidOrderExecutionService : IOrderExecutionService
{
    /// <summary>
    /// Serves both as ExchangeId and as the credential-storage key in CredentialsAsync, so changing
    /// it also changes which stored credentials are loaded.
    /// </summary>
    private const string ExchangeLabel = "Hyperliquid";

    private readonly HyperliquidExchangeClient _exchange;
    private readonly HyperliquidUserInfoClient _info;
    private readonly HyperliquidUserDataStreamService _userData;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<HyperliquidOrderExecutionService> _logger;

    public string ExchangeId => ExchangeLabel;
    public MarketType MarketType => _marketType;

    /// <summary>Группировка позиционных TP/SL в запросе к бирже.</summary>
    public static string PositionStopGrouping { get; set; } = "positionTpsl";

    /// <summary>
    /// Works as a concurrent set of order ids that Modify is currently moving; the byte value
    /// carries nothing. An id is added before the first exchange call of a move and removed in
    /// Modify's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _modifyInFlight = new();
    private readonly MarketType _marketType;
    /// <summary>
    /// Spot refuses stop/take types in Validate and forces reduceOnly off in Execute; the flag is
    /// also passed to every price normalization.
    /// </summary>
    private bool IsSpot => _marketType == MarketType.Spot;

    public HyperliquidOrderExecutionService(
        HyperliquidExchangeClient exchange,
        HyperliquidUserInfoClient info,
        HyperliquidUserDataStreamService userData,
        ICredentialStorage credentialStorage,
        MarketType marketType,
        ILogger<HyperliquidOrderExecutionService> logger)
    {
        _exchange = exchange;
        _info = info;
        _userData = userData;
        _credentialStorage = credentialStorage;
        _marketType = marketType;
        _logger = logger;
    }

    /// <summary>
    /// Rebuilt on every access and used as the prefix of every log line, so the market label
    /// appears in each entry.
    /// </summary>
    private string Tag => "[Service] [Hyperliquid] [" + HyperliquidCatalog.Label(_marketType) + "] [Trading]";

    /// <summary>
    /// Returns the first rule that fails as an error key, checked in order: symbol, volume, then
    /// price rules per type. Execute calls this first, so placement is guarded by the same rules.
    /// </summary>
    public (bool IsValid, string? Error) Validate(OrderIntent intent)
    {
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
            return (false, "Trading.Error.SymbolMissing");
        // The pattern `is not (> 0)` also rejects a null quote amount: Quantity 0 with no quote
        // amount fails, while Quantity 0 with a quote of 100 passes. Positional stops skip this
        // check because their size may come from the open position.
        if (!IsPositionalStop(intent) && intent.Quantity.Value <= 0 && intent.IntendedQuoteAmount is not (> 0))
            return (false, "Trading.Error.VolumeZero");

        switch (intent.Type)
        {
            case OrderType.Limit:
            case OrderType.LimitMaker:
                if (intent.Price.Value <= 0)
                    return (false, "Trading.Error.PriceZero");
                break;
            case OrderType.Market:
                break;
            // Market-triggered stops need only a positive trigger price; the limit variants below
            // also need a positive limit price.
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                // On spot every stop/take type is refused before any price check.
                if (IsSpot)
                    return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported", intent.Type, "Hyperliquid Spot"));
                if (intent.StopPrice is not > 0)
                    return (false, "Trading.Error.TriggerPriceZero");
                break;
            case OrderType.StopLossLimit:
            case OrderType.TakeProfitLimit:
                if (IsSpot)
                    return (false, TradingError.Key("Trading.Error.OrderTypeUnsupported", intent.Type, "Hyperliquid Spot"));
                if (intent.StopPrice is not > 0)
                    return (false, "Trading.Error.TriggerPriceZero");
                if (intent.Price.Value <= 0)
                    return (false, "Trading.Error.PriceZero");
                break;
            // Any other order type is refused, with the exchange label in the message.
            default:
                return (false, TradingError.Key(
                    "Trading.Error.OrderTypeUnsupported", intent.Type, ExchangeLabel));
        }

        return (true, null);
    }

    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        var symbol = intent.Instrument.Symbol.Value;
        _logger.LogInformation(Tag + " Execute: {Symbol} {Side} {Type} Qty={Qty} Price={Price} Stop={Stop} "
            + "Source={Source} ReduceOnly={RO} Quote={Quote}",
            symbol, intent.Side, intent.Type, intent.Quantity.Value, intent.Price.Value, intent.StopPrice,
            intent.Source, intent.ReduceOnly, intent.IntendedQuoteAmount);

        // Validation runs before credentials are read, so an invalid intent never reaches storage
        // or the network.
        var (valid, reason) = Validate(intent);
        if (!valid)
            return OrderExecutionResult.Failed(reason ?? "Trading.Error.Unknown");

        // Missing or invalid credentials fail here, before any catalog or exchange request.
        var creds = await CredentialsAsync().ConfigureAwait(false);
        if (creds is null)
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            // A null market means the catalog has no asset for this symbol in this market kind.
            var market = await _info.Catalog.ResolveAsync(intent.Instrument.Symbol, _marketType, cancellationToken)
                .ConfigureAwait(false);
            if (market is null)
                return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.UnknownSymbol", symbol));

            var isBuy = intent.Side == OrderSide.Buy;
            // reduceOnly у спота игнорируется биржей — и нам отчитываться о редьюсе нечестно.
            var reduceOnly = !IsSpot && intent.ReduceOnly;

            // Stays "na" except for positional stops, where it becomes PositionStopGrouping and is
            // sent inside the order action.
            var grouping = "na";                       // merge нового лимита с позицией не нужен
            OrderType reportedType;                    // тип, под которым ордер запомнится/отчитается

            decimal price;
            decimal size;
            HyperliquidMap orderType;
            switch (intent.Type)
            {
                case OrderType.Limit:
                case OrderType.LimitMaker:
                    price = HyperliquidTradingMath.NormalizePrice(intent.Price.Value, intent.Side, market.SzDecimals, IsSpot);
                    size = SizeFor(intent, price, market);
                    // LimitMaker, or a GTX time-in-force, maps to "Alo"; IOC maps to "Ioc";
                    // everything else maps to "Gtc".
                    orderType = HyperliquidOrderActions.LimitType(
                        intent.Type == OrderType.LimitMaker || intent.TimeInForce == TimeInForce.GTX ? "Alo" :
                        intent.TimeInForce == TimeInForce.IOC ? "Ioc" : "Gtc");
                    reportedType = intent.Type;
                    break;

                case OrderType.Market:
                    // A buy slips off the best ask and a sell off the best bid, falling back to
                    // the market's mid price and then its mark price. A result of 0 means there is
                    // no reference price at all, and the order is refused.
                    var slipBase = isBuy ? intent.BestAskPrice ?? market.MidPx ?? market.MarkPx ?? 0 : intent.BestBidPrice ?? market.MidPx ?? market.MarkPx ?? 0;
                    if (slipBase <= 0)
                        return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", "нет цены для рыночного ордера"));
                    // Market orders go out as IOC limits priced from the reference with a 0.05
                    // slippage factor. Size is computed from the unslipped reference, so a quote
                    // amount of 1000 at an ask of 50 gives size 20 before truncation.
                    price = HyperliquidTradingMath.SlippagePrice(slipBase, intent.Side, market.SzDecimals, IsSpot, 0.05m);
                    size = SizeFor(intent, slipBase, market);
                    orderType = HyperliquidOrderActions.LimitType("Ioc");
                    reportedType = OrderType.Market;
                    break;

                case OrderType.StopLoss:
                case OrderType.StopLossLimit:
                case OrderType.TakeProfit:
                case OrderType.TakeProfitLimit:
                    // StopPrice is non-null here because Validate has already rejected stops
                    // without a positive trigger.
                    var trigger = HyperliquidTradingMath.NormalizePrice(intent.StopPrice!.Value, intent.Side, market.SzDecimals, IsSpot);
                    var isLimit = intent.Type is OrderType.StopLossLimit or OrderType.TakeProfitLimit;
                    price = isLimit
                        ? HyperliquidTradingMath.NormalizePrice(intent.Price.Value, intent.Side, market.SzDecimals, IsSpot)
                        : trigger;                       // market-триггер: лимит = триггер

                    string tpsl;
                    if (IsPositionalStop(intent))
                    {
                        // TP/SL со вкладки позиций: reduceOnly (нечем перевернуть), размер — заданный
                        // или всей позиции на счёте.
                        reduceOnly = true;
                        // For positional stops the intent type decides tp or sl directly, unlike
                        // the non-positional branch below.
                        tpsl = intent.Type is OrderType.TakeProfit or OrderType.TakeProfitLimit ? "tp" : "sl";
                        grouping = PositionStopGrouping;
                        // An explicit quantity wins. Otherwise the absolute size of the open
                        // position on this coin is fetched; with no position that gives 0 and the
                        // failure below.
                        size = intent.Quantity.Value > 0
                            ? HyperliquidTradingMath.TruncateSize(intent.Quantity.Value, market.SzDecimals)
                            : await PositionSizeAsync(creds.WalletAddress, market, cancellationToken).ConfigureAwait(false);
                        if (size <= 0)
                            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.StopTakeFailed", "позиция не найдена"));
                    }
                    else
                    {
                        // The mid used to choose tp or sl comes from the intent's own book when
                        // both bid and ask are positive, e.g. bid 99 and ask 101 give 100.
                        // Otherwise the market's MidPx is used.
                        var mid = intent.BestBidPrice is > 0 and var b &&
                                  intent.BestAskPrice is > 0 and var a
                            ? (b + a) / 2 : market.MidPx;
                        // TpslFor picks take-profit or stop-loss from the side, the trigger and
                        // that mid, so for non-positional orders the intent's StopLoss/TakeProfit
                        // label does not decide it.
                        tpsl = HyperliquidTradingMath.TpslFor(intent.Side, trigger, mid);
                        size = SizeFor(intent, trigger, market);
                    }

                    // The first argument is true for market-triggered orders, that is, when the
                    // intent is not one of the limit variants.
                    orderType = HyperliquidOrderActions.TriggerType(!isLimit, HyperliquidTradingMath.Wire(trigger), tpsl);
                    reportedType = intent.Type;
                    break;

                default:
                    return OrderExecutionResult.Failed(TradingError.Key(
                        "Trading.Error.OrderTypeUnsupported", intent.Type, ExchangeLabel));
            }

            // Catches sizes that truncation brought down to zero, e.g. a quote amount too small
            // for the market's szDecimals.
            if (size <= 0)
                return OrderExecutionResult.Failed("Trading.Error.VolumeTooSmall");

            // The client order id is derived from type and source and converted to the cloid sent
            // with the order; that same cloid is used later to look up the oid.
            var clientOrderId = HyperliquidOrderIds.NewClientOrderId(intent.Type, intent.Source);
            var cloid = HyperliquidOrderIds.ToCloid(clientOrderId);
            var wire = HyperliquidOrderActions.OrderWire(market.AssetId, isBuy,
                HyperliquidTradingMath.Wire(price), HyperliquidTradingMath.Wire(size), reduceOnly, orderType, cloid);

            var result = await PlaceAsync(wire, grouping, creds, cancellationToken).ConfigureAwait(false);

            if (result.IsError)
            {
                _logger.LogWarning(Tag + " Ордер отклонён биржей: {Error}", result.Error);
                return OrderExecutionResult.Failed(HyperliquidTradingErrors.ToMessage(result.Error, "Trading.Error.PlaceFailed"), null, DateTimeOffset.UtcNow);
            }

            // Биржа приняла ордер, но oid не вернула — ищем его по cloid (до 3 попыток с паузой).
            if (result.Oid <= 0)
            {
                // Up to three status lookups by cloid. If none returns an oid, the placement is
                // reported as failed even though the exchange accepted the order.
                var resolved = await ResolveOidByCloidAsync(creds.WalletAddress, cloid, cancellationToken).ConfigureAwait(false);
                if (resolved <= 0)
                {
                    _logger.LogWarning(Tag + " Ордер принят ({Status}), но oid по cloid не найден: {Cloid}",
                        result.Status, cloid);
                    return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", result.Status));
                }

                result = result with { Oid = resolved };
            }

            // Запоминаем тип/параметры ордера для push-событий и отчётов.
            var initialStopPrice = (intent.Type is OrderType.StopLoss or OrderType.StopLossLimit or OrderType.TakeProfit or OrderType.TakeProfitLimit)
                ? HyperliquidTradingMath.NormalizePrice(intent.StopPrice!.Value, intent.Side, market.SzDecimals, IsSpot)
                : 0m;
            // The position-tpsl flag is set only when grouping equals the literal "positionTpsl",
            // so it matches PositionStopGrouping only while that property holds its default value.
            _userData.RememberOrder(
                result.Oid,
                new HyperliquidUserDataStreamService.OrderMeta(
                    clientOrderId, reportedType, initialStopPrice, reduceOnly, grouping == "positionTpsl", size));
            // A fill reported in the placement response, such as an IOC that matched at once, is
            // returned as FILLED; anything else is returned as NEW.
            var status = result.IsFilled ? "FILLED" : "NEW";
            _logger.LogInformation(Tag + " place ← {Symbol} oid={Oid} cid={Cid} status={Status} "
                + "totalSz={TotalSz} avgPx={AvgPx}",
                symbol, result.Oid, clientOrderId, result.Status, result.TotalSz, result.AvgPx);

            return OrderExecutionResult.Succeeded(result.Oid, clientOrderId, status, result.TotalSz, DateTimeOffset.UtcNow);
        }
        catch (HyperliquidApiException ex)
        {
            // Exchange-side refusals are logged as warnings and mapped to a message key; other
            // exceptions below are logged as errors.
            _logger.LogWarning(Tag + " Отказ биржи: [{Kind}] {Message}", ex.Kind, ex.Message);
            return OrderExecutionResult.Failed(HyperliquidTradingErrors.ToMessage(ex, "Trading.Error.PlaceFailed"), null, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the caller, including cancellation during
            // the oid retry delays.
            _logger.LogError(ex, Tag + " Ошибка выставления ордера");
            return OrderExecutionResult.Failed(TradingError.Key("Trading.Error.PlaceFailed", ex.Message));
        }
    }

    // ------------------------------------------------------------------ Sizing

    // Стоп/тейк со вкладки позиций: размер можно не задавать — берётся размер позиции.
    private static bool IsPositionalStop(OrderIntent intent) =>
        intent.Source == OrderIntentSource.Algorithm
        && intent.Type is OrderType.StopLoss or OrderType.StopLossLimit or OrderType.TakeProfit or OrderType.TakeProfitLimit;

    /// <summary>Размер в базовом активе; если задан из UI в котируемой — пересчёт по цене входа,
    /// с усечением по <c>szDecimals</c> (точность размера биржи).</summary>
    private static decimal SizeFor(OrderIntent intent, decimal price, HyperliquidMarket market)
    {
        // Quantity takes priority. The quote amount is used only when Quantity is not positive and
        // price is positive, e.g. a quote of 100 at price 30 gives 3.333…, which is then truncated
        // to the market's szDecimals.
        var size = intent.Quantity.Value;
        if (size <= 0 && intent.IntendedQuoteAmount is > 0 && price > 0)
        {
            size = intent.IntendedQuoteAmount.Value / price;
        }

        return HyperliquidTradingMath.TruncateSize(size, market.SzDecimals);
    }

    /// <summary>Размер открытой позиции по монете рынка (по модулю), 0 — если позиции нет.</summary>
    private async Task<decimal> PositionSizeAsync(string user, HyperliquidMarket market, CancellationToken cancellationToken)
    {
        // The account state is fetched fresh on every call.
        var state = await _info.ClearinghouseStateAsync(user, cancellationToken).ConfigureAwait(false);
        // Positions are matched by coin only, and only the first match is used.
        var position = state.Positions.FirstOrDefault(p => p.Coin == market.Coin);
        return position is null
            ? 0m
            : HyperliquidTradingMath.TruncateSize(Math.Abs(position.PositionAmt), market.SzDecimals);
    }

    // ------------------------------------------------------------------ Place

    private async Task<HyperliquidOrderResult> PlaceAsync(
        HyperliquidMap wire, string grouping, HyperliquidCredentials creds, CancellationToken cancellationToken)
    {
        // The grouping goes into the action itself, so a position TP/SL placement differs from a
        // plain order only by this value and the reduceOnly flag.
        var action = HyperliquidOrderActions.Order(wire, grouping);
        _logger.LogInformation(Tag + " place → {Action}", HyperliquidMsgPack.ToJson(action));
        using var response = await _exchange.SendAsync(action, creds, cancellationToken, 1).ConfigureAwait(false);
        var statuses = HyperliquidOrderActions.ParseOrderStatuses(response.RootElement);
        // Only the first status is returned, since each action carries one order. An empty list
        // becomes a synthetic error result, so callers need to check only IsError.
        return statuses.Count > 0 ? statuses[0] : new HyperliquidOrderResult("error", 0, 0, 0, "empty statuses");
    }

    // ------------------------------------------------------------------ Cancel

    public async Task<OrderCancelResult> Cancel(
        string symbol, long? orderId, string? clientOrderId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderCancelResult.Failed("Trading.Error.SymbolMissing");
        // Either a positive order id or a non-empty client id is required; when both are given,
        // the cancel goes by order id.
        if (orderId is not > 0 && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed("Trading.Error.OrderIdMissing");

        var creds = await CredentialsAsync().ConfigureAwait(false);
        if (creds is null)
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            var market = await _info.Catalog.ResolveAsync(new Symbol(symbol), _marketType, cancellationToken)
                .ConfigureAwait(false);
            if (market is null)
                return OrderCancelResult.Failed(TradingError.Key("Trading.Error.UnknownSymbol", symbol));

            var action = orderId is > 0
                ? HyperliquidOrderActions.Cancel(market.AssetId, orderId.Value)
                : HyperliquidOrderActions.CancelByCloid(market.AssetId,
                    HyperliquidOrderIds.ToCloid(clientOrderId!));

            _logger.LogInformation(Tag + " cancel → {Action}", HyperliquidMsgPack.ToJson(action));
            using var response = await _exchange.SendAsync(action, creds, cancellationToken, 1).ConfigureAwait(false);
            // An empty cancel-status list is treated as the status "error:empty".
            var status = HyperliquidOrderActions.ParseCancelStatuses(response.RootElement).FirstOrDefault() ?? "error:empty";

            // An order that is already gone counts as cancelled, so repeating a cancel reports
            // success.
            if (status == "success" || HyperliquidTradingErrors.IsOrderGone(status))
            {
                _logger.LogInformation(Tag + " cancel ← {Symbol} id={Id}: {Status}", symbol, orderId ?? 0, status);
                // When the cancel went by client id only, the reported order id is 0.
                return OrderCancelResult.Succeeded(orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }

            _logger.LogWarning(Tag + " Отмена отклонена биржей: {Status}", status);
            return OrderCancelResult.Failed(HyperliquidTradingErrors.ToMessage(status, "Trading.Error.CancelFailed"), null, DateTimeOffset.UtcNow);
        }
        catch (HyperliquidApiException ex)
        {
            _logger.LogWarning(Tag + " Отказ биржи при отмене: [{Kind}] {Message}", ex.Kind, ex.Message);
            return OrderCancelResult.Failed(HyperliquidTradingErrors.ToMessage(ex, "Trading.Error.CancelFailed"), null, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, Tag + " Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CancelFailed", ex.Message));
        }
    }

    // ------------------------------------------------------------------ Modify

    public async Task<OrderModifyResult> Modify(
        string symbol, long? orderId, string? clientOrderId, decimal newPrice,
        decimal quantity, OrderSide side, ActiveOrderKind kind = ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default)
    {
        // These checks run before credentials are read and before the in-flight guard, so these
        // refusals take no lock. Modify then reads the live order, rebuilds it at the new price
        // with its remaining size, sends a modify action and resolves the resulting oid.
        if (string.IsNullOrEmpty(symbol))
            return OrderModifyResult.Failed("Trading.Error.SymbolMissing");
        if (orderId is not > 0)
            return OrderModifyResult.Failed("Trading.Error.OrderIdMissing");
        if (newPrice <= 0)
            return OrderModifyResult.Failed("Trading.Error.PriceZero");
        // Only Regular and PendingStop orders can be moved. Any other kind is refused before anything is
        // sent.
        if (kind is not (ActiveOrderKind.Regular or ActiveOrderKind.PendingStop))
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyUnsupported", kind));

        var creds = await CredentialsAsync().ConfigureAwait(false);
        if (creds is null)
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        // Параллельный перенос одного и того же ордера не допускается.
        if (!_modifyInFlight.TryAdd(orderId.Value, 0))
            return OrderModifyResult.Failed("Trading.Error.ModifyInProgress");

        // Every return inside this try, early failures included, passes through the finally that
        // releases the order id.
        try
        {
            var market = await _info.Catalog.ResolveAsync(new Symbol(symbol), _marketType, cancellationToken)
                .ConfigureAwait(false);
            if (market is null)
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.UnknownSymbol", symbol));
        // Актуальный статус ордера на бирже.
        var status = await _info.OrderStatusAsync(creds.WalletAddress, orderId, null, cancellationToken)
            .ConfigureAwait(false);
        // Only an order reported as "open" can be moved. A filled order maps to its own key, and
        // any other status maps to OrderNotActive.
        if (status is null)
            return OrderModifyResult.Failed("Trading.Error.OrderNotFound");
        if (status.Status != "open")
            return OrderModifyResult.Failed(status.Status == "filled" ? "Trading.Error.OrderFilled"
                : TradingError.Key("Trading.Error.OrderNotActive", status.Status));

        var open = status.Order!;
        // Частичное исполнение: остаток переносится как есть, размер не меняется.
        var remaining = HyperliquidTradingMath.TruncateSize(open.Sz, market.SzDecimals);
        // The exchange's current size is the unfilled remainder, so a partly filled order is moved
        // with only what is left; a remainder truncated to zero counts as filled.
        if (remaining <= 0)
            return OrderModifyResult.Failed("Trading.Error.OrderFilled");

        // The existing cloid is reused for the moved order, and it is what ResolveNewOidAsync
        // searches for.
        var cloid = open.Cloid;
        // Внутренний id: переданный вызывающим или восстановленный из cloid.
        var internalId = !string.IsNullOrEmpty(clientOrderId)
            ? clientOrderId!
            : HyperliquidOrderIds.FromCloid(cloid);

        // У стоп-лимита сохраняется разница между лимитом и триггером.
        decimal px;
        HyperliquidMap orderType;
        // For trigger orders the new price becomes the trigger. A limit trigger keeps its original
        // limit-minus-trigger offset, e.g. trigger 100 with limit 99 moved to 110 gives limit 109
        // before normalization.
        if (open.IsTrigger)
        {
            var trigger = HyperliquidTradingMath.NormalizePrice(newPrice, open.Side, market.SzDecimals, IsSpot);
            // Order types whose name contains "Limit", in any case, are limit triggers; all others
            // are market triggers whose limit equals the trigger.
            var market_trigger = !open.OrderType.Contains("Limit", StringComparison.OrdinalIgnoreCase);
            px = market_trigger ? trigger
                : HyperliquidTradingMath.NormalizePrice(
                    trigger + (open.LimitPx - open.TriggerPx), open.Side, market.SzDecimals, IsSpot);
            orderType = HyperliquidOrderActions.TriggerType(
                market_trigger, HyperliquidTradingMath.Wire(trigger), open.IsTakeProfit ? "tp" : "sl");
        }
        else
        {
            // Non-trigger orders are re-sent as Gtc limits at the new price, whatever their
            // original time-in-force was.
            px = HyperliquidTradingMath.NormalizePrice(newPrice, open.Side, market.SzDecimals, IsSpot);
            orderType = HyperliquidOrderActions.LimitType("Gtc");
        }

        var wire = HyperliquidOrderActions.OrderWire(market.AssetId, open.Side == OrderSide.Buy,
            HyperliquidTradingMath.Wire(px), HyperliquidTradingMath.Wire(remaining), open.ReduceOnly, orderType, cloid);
        // The modify action names the old oid and carries the full replacement order.
        var action = HyperliquidOrderActions.Modify(open.Oid, wire);

        _logger.LogInformation(Tag + " modify → {Action}", HyperliquidMsgPack.ToJson(action));
        try
        {
            // The response is disposed before the oid lookup. An error in the first status goes to
            // AfterModifyFailure, while an empty or non-error status list counts as success.
            using (var response = await _exchange.SendAsync(action, creds, cancellationToken, 1).ConfigureAwait(false))
            {
                var statuses = HyperliquidOrderActions.ParseOrderStatuses(response.RootElement);
                if (statuses.Count > 0 && statuses[0].IsError)
                    return await AfterModifyFailure(symbol, open, market, cloid, statuses[0].Error, creds, cancellationToken)
                        .ConfigureAwait(false);
            }
        }
        catch (HyperliquidApiException ex) when (ex.Kind == "exchange")
        {
            // Биржа отклонила сам перенос — проверяем, что стало со старым ордером.
            return await AfterModifyFailure(symbol, open, market, cloid, ex.Message, creds, cancellationToken)
                .ConfigureAwait(false);
        }

        // If no replacement order is found, this falls back to the old oid.
        var newOid = await ResolveNewOidAsync(creds.WalletAddress, cloid, open, market, cancellationToken)
            .ConfigureAwait(false);
        // Metadata is registered again under the new oid. Limit variants of stops are recorded as
        // plain StopLoss/TakeProfit, and the stored stop price is the normalized new trigger.
        _userData.RememberOrder(newOid, new HyperliquidUserDataStreamService.OrderMeta(
            internalId,
            open.IsTrigger
                ? (open.IsTakeProfit ? OrderType.TakeProfit : OrderType.StopLoss)
                : OrderType.Limit,
            open.IsTrigger ? HyperliquidTradingMath.NormalizePrice(newPrice, open.Side, market.SzDecimals, IsSpot) : 0m,
            open.ReduceOnly, open.IsPositionTpsl, remaining));
        _logger.LogInformation(Tag + " modify ← {Symbol} {OldId} → {NewId} price={Price} cid={Cid}",
            symbol, open.Oid, newOid, px, internalId);
        return OrderModifyResult.Succeeded(newOid, internalId, DateTimeOffset.UtcNow);
        }
        catch (HyperliquidApiException ex)
        {
            // Reached by HyperliquidApiException whose kind is not "exchange" while sending the
            // modify, and by any HyperliquidApiException from the catalog or status lookups.
            _logger.LogWarning(Tag + " Перенос отклонён биржей: [{Kind}] {Message}", ex.Kind, ex.Message);
            return OrderModifyResult.Failed(HyperliquidTradingErrors.ToMessage(ex, "Trading.Error.ModifyRejected"), null, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, Tag + " Ошибка Modify");
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyFailed", ex.Message));
        }
        finally
        {
            // The id is released on every path, so a new Modify for the same order can start once
            // this one returns.
            _modifyInFlight.TryRemove(orderId.Value, out _);
        }
    }

    /// <summary>
    /// Перенос не прошёл на бирже. Если старый ордер ещё открыт или уже исполнен — сообщаем об отказе;
    /// иначе выставляем его заново на прежнем месте.
    /// </summary>
    private async Task<OrderModifyResult> AfterModifyFailure(string symbol, HyperliquidOpenOrder old, HyperliquidMarket market,
        string cloid, string error, HyperliquidCredentials creds, CancellationToken ct)
    {
        // Re-reads the old order's status to decide what the failed move left behind.
        _logger.LogWarning(Tag + " Перенос отклонён биржей: {Error}", error);

        var now = await _info.OrderStatusAsync(creds.WalletAddress, old.Oid, null, ct).ConfigureAwait(false);
        // If the old order is still open, the move simply did not apply, and nothing is re-placed.
        if (now?.Status == "open")
            return OrderModifyResult.Failed(HyperliquidTradingErrors.ToMessage(error, "Trading.Error.ModifyRejected"), null, DateTimeOffset.UtcNow);
        // A filled or triggered order has already executed, so it is not put back.
        if (now?.Status is "filled" or "triggered")
            return OrderModifyResult.Failed(now!.Status == "filled" ? "Trading.Error.OrderFilled"
                : TradingError.Key("Trading.Error.OrderNotActive", now!.Status));

        // Новый client id с тем же префиксом, что у исходного ордера.
        var prefix = HyperliquidOrderIds.ExtractPrefix(HyperliquidOrderIds.FromCloid(cloid));
        // The restored order gets a fresh client id that keeps the original prefix, so its cloid
        // differs from the old one.
        var restoreId = HyperliquidOrderIds.NewClientOrderId(prefix);
        // The old order is rebuilt from its recorded limit price, trigger price and size, using
        // the same Limit/market trigger rule as Modify; a non-trigger order is sent as Gtc.
        var orderType = old.IsTrigger
            ? HyperliquidOrderActions.TriggerType(
                !old.OrderType.Contains("Limit", StringComparison.OrdinalIgnoreCase),
                HyperliquidTradingMath.Wire(old.TriggerPx), old.IsTakeProfit ? "tp" : "sl")
            : HyperliquidOrderActions.LimitType("Gtc");
        var wire = HyperliquidOrderActions.OrderWire(market.AssetId, old.Side == OrderSide.Buy,
            HyperliquidTradingMath.Wire(old.LimitPx), HyperliquidTradingMath.Wire(old.Sz), old.ReduceOnly, orderType, HyperliquidOrderIds.ToCloid(restoreId));

        try
        {
            // Orders flagged as position TP/SL are restored with the literal "positionTpsl"
            // grouping; all others use "na".
            var grouping = old.IsPositionTpsl ? "positionTpsl" : "na";
            var placed = await PlaceAsync(wire, grouping, creds, ct).ConfigureAwait(false);
            if (placed.IsError)
            {
                _logger.LogError(Tag + " НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol} — {Error}",
                    symbol, placed.Error);
            }
            else
            {
                _logger.LogWarning(Tag + " Ордер восстановлен на старом месте: {Symbol} oid={Oid}", symbol, placed.Oid);
                _userData.RememberOrder(placed.Oid, new HyperliquidUserDataStreamService.OrderMeta(
                    restoreId,
                    old.IsTrigger ? (old.IsTakeProfit ? OrderType.TakeProfit : OrderType.StopLoss) : OrderType.Limit,
                    old.TriggerPx, old.ReduceOnly, old.IsPositionTpsl, old.Sz));
            }
        }
        catch (Exception ex)
        {
            // Any exception from the restore, cancellation included, is only logged, so the caller
            // still gets the move failure below.
            _logger.LogError(ex, Tag + " НЕ УДАЛОСЬ восстановить ордер после неудачного переноса: {Symbol}", symbol);
        }

        // Returns ModifyRestored wrapping the original error whether or not the restore succeeded;
        // the outcome of the restore shows up only in the logs.
        return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored",
            HyperliquidTradingErrors.ToMessage(error, "Trading.Error.ModifyRejected")), null, DateTimeOffset.UtcNow);
    }

    private async Task<long> ResolveOidByCloidAsync(string user, string cloid, CancellationToken cancellationToken)
    {
        // Three attempts with a 300 ms delay after each one, the last included, so a miss costs
        // about 900 ms; the delay honours the cancellation token.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var status = await _info.OrderStatusAsync(user, null, cloid, cancellationToken).ConfigureAwait(false);
            if (status is not null && status.Order!.Oid > 0)
                return status.Order.Oid;

            await Task.Delay(300, cancellationToken).ConfigureAwait(false);
        }
        return 0;
    }

    /// <summary>
    /// Новый oid после переноса: сначала самый свежий из открытых ордеров того же актива и стороны
    /// с тем же cloid, затем запрос статуса по cloid. Если не нашли — старый oid.
    /// </summary>
    private async Task<long> ResolveNewOidAsync(
        string user, string? cloid, HyperliquidOpenOrder old, HyperliquidMarket market, CancellationToken ct)
    {
        // Fetches all of the user's open orders and filters them locally.
        var open = await _info.FrontendOpenOrdersAsync(user, ct).ConfigureAwait(false);
        // The newest open order on the same coin and side, other than the old oid and with the
        // same cloid, is taken as the moved order. With a null cloid, no order matches.
        var candidate = open
            .Where(x => x.Coin == market.Coin && x.Side == old.Side && x.Oid != old.Oid && (cloid is not null && x.Cloid == cloid))
            .OrderByDescending(x => x.Timestamp)
            .FirstOrDefault();
        if (candidate is not null) return candidate.Oid;

        // Second attempt: a status lookup by cloid, accepted only if it names a different oid that
        // is no older than the old order.
        if (!string.IsNullOrEmpty(cloid))
        {
            var status = await _info.OrderStatusAsync(user, null, cloid, ct).ConfigureAwait(false);
            if (status is not null && status.Order!.Oid != old.Oid && status.Order.Timestamp >= old.Timestamp)
                return status.Order.Oid;
        }

        return old.Oid;
    }

    // ------------------------------------------------------------------ Credentials

    private async Task<HyperliquidCredentials?> CredentialsAsync()
    {
        // Stored credentials of any other type, or invalid ones, yield null, which every public
        // method reports as CredentialsMissing.
        var creds = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false)
                    as HyperliquidCredentials;
        return creds is not null && creds.IsValid ? creds : null;
    }
}
