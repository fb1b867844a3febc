/*
 * Places, cancels and modifies MEXC futures orders. Each exchange call is a signed HTTP POST from
 * the base class. An OrderIntent is turned into contract volume, MEXC side codes and margin
 * settings, which come from per-symbol caches. Execute validates the intent and then sends a plain
 * order, or passes stop and take-profit types to ExecuteStrategyPlanOrder; that method posts a
 * plan order and records its id in the plan-order registry, and for strategy intents also in the
 * protective SL/TP persistence. Cancel picks the plan-order or the standard endpoint from those
 * registries and the active-order store. Modify cancels first and only then submits a replacement,
 * so if the submit fails the original order is already gone.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Mexc;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Trading.Dto;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// Implements IOrderExecutionService for the futures market. Every public entry point returns a
/// result object instead of throwing; HTTP errors become failed results with a mapped message where
/// one exists.
/// </summary>
public sealed class MexcFuturesOrderExecutionService : BaseMexcFuturesSignedHttpService, IOrderExecutionService
{
    private readonly ICredentialStorage credentialStorage;
    /// <summary>
    /// Optional. When it is null, the authentication gate in Execute and PlaceOrder is skipped and
    /// orders are sent without checking the private stream.
    /// </summary>
    private readonly UserData.MexcFuturesPrivateWebSocketClient? privateWsClient;
    /// <summary>
    /// Supplies ContractSize, VolUnit and MinVol, which every base-quantity-to-contract conversion
    /// in this class uses.
    /// </summary>
    private readonly MexcFuturesContractMetadataCache metadataCache;
    private readonly MexcFuturesMarginModeCache marginModeCache;
    private readonly MexcFuturesLeverageCache leverageCache;
    /// <summary>
    /// Execute refreshes this when stale and refuses to trade while IsHedge is true, so all side
    /// mapping here assumes one-way position mode.
    /// </summary>
    private readonly MexcFuturesPositionModeCache positionModeCache;
    /// <summary>
    /// Holds a signed position amount per symbol. Modify and ReplacePlanOrder use its sign to
    /// decide whether a new order reduces the position.
    /// </summary>
    private readonly MexcFuturesPositionCache positionCache;
    // Lokální registr aktivních ordů; Cancel z něj dohledává Kind.
    private readonly IActiveOrderStore activeOrderStore;
    // Registr order_id podmíněných (plan) ordrů.
    private readonly MexcFuturesPlanOrderRegistry planOrderRegistry;
    // Sledování protektivních SL/TP orderů per-order.
    private readonly MexcFuturesProtectiveOrderPersistence protectivePersistence;
    // Provider top-of-book pro výpočet směru triggeru při náhradě plan-orderu.
    private readonly IOrderBookStateProvider orderBookStateProvider;

    /// <summary>
    /// The same string-table key is passed to credentialStorage.Get, so credentials are looked up
    /// under the value this property returns.
    /// </summary>
    public string ExchangeId => StringTable.GetString1();

    public MarketType MarketType => MarketType.Futures;

    protected override string MarketTypeLabel => StringTable.GetString510();

    /// <summary>
    /// Only stores dependencies; no caches are warmed and no network call is made here.
    /// </summary>
    public MexcFuturesOrderExecutionService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        MexcFuturesContractMetadataCache metadataCache,
        MexcFuturesMarginModeCache marginModeCache,
        MexcFuturesLeverageCache leverageCache,
        MexcFuturesPositionModeCache positionModeCache,
        MexcFuturesPositionCache positionCache,
        IActiveOrderStore activeOrderStore,
        MexcFuturesPlanOrderRegistry planOrderRegistry,
        MexcFuturesProtectiveOrderPersistence protectivePersistence,
        IOrderBookStateProvider orderBookStateProvider,
        ILogger<MexcFuturesOrderExecutionService> logger,
        IServerTimeSynchronizer timeSynchronizer,
        UserData.MexcFuturesPrivateWebSocketClient? privateWsClient = null)
        : base(httpClient, logger, timeSynchronizer)
    {
        this.credentialStorage = credentialStorage;
        this.metadataCache = metadataCache;
        this.marginModeCache = marginModeCache;
        this.leverageCache = leverageCache;
        this.positionModeCache = positionModeCache;
        this.positionCache = positionCache;
        this.activeOrderStore = activeOrderStore;
        this.planOrderRegistry = planOrderRegistry;
        this.protectivePersistence = protectivePersistence;
        this.orderBookStateProvider = orderBookStateProvider;
        this.privateWsClient = privateWsClient;
    }

    /// <summary>
    /// Gates run in a fixed order before any request is built: validation, private WS
    /// authentication, credentials, futures permission, then position mode. Any exception not
    /// handled below, including from the credential store or the cache refresh, reaches the outer
    /// catch and becomes a failed result carrying the exception message.
    /// </summary>
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        try
        {
            var (isValid, validationError) = Validate(intent);
            if (!isValid)
                return OrderExecutionResult.Failed(validationError!, timestamp: DateTimeOffset.UtcNow);

            // Bez autentizovaného privátního WS neposíláme nový order.
            if (privateWsClient != null && !privateWsClient.IsAuthenticated)
            {
                return OrderExecutionResult.Failed(
                    StringTable.CachedString730(),
                    timestamp: DateTimeOffset.UtcNow);
            }

            // Two separate failures: missing or invalid credentials, and credentials that are
            // valid but not enabled for futures.
            var credentials = await credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
            if (credentials is null || !credentials.IsValid)
                return OrderExecutionResult.Failed(StringTable.GetString695(), timestamp: DateTimeOffset.UtcNow);

            if (!credentials.IsValidForMarket(MarketType.Futures))
                return OrderExecutionResult.Failed(StringTable.CachedString731(), timestamp: DateTimeOffset.UtcNow);

            // The refresh may hit the network. The hedge-mode refusal happens before any volume
            // math or request building.
            await positionModeCache.RefreshIfStaleAsync(cancellationToken).ConfigureAwait(false);
            if (positionModeCache.IsHedge)
            {
                return OrderExecutionResult.Failed(StringTable.CachedString732(), timestamp: DateTimeOffset.UtcNow);
            }

            var instrument = intent.Instrument;
            var symbol = instrument.Symbol.Value;
            var meta = metadataCache.GetOrDefault(symbol);

            // Base quantity to whole contracts, always rounded down. Example: quantity 0.537 with
            // ContractSize 0.01 gives 53.7 contracts; with VolUnit 10 this floors to 5 units, i.e.
            // 50 contracts, and with VolUnit 1 or less it floors to 53. A ContractSize of zero
            // would throw DivideByZeroException, which the outer catch reports.
            var rawContracts = intent.Quantity.Value / meta.ContractSize;
            decimal volume;
            if (meta.VolUnit > 1m)
            {
                // Floor na násobek MEXC `volUnit`.
                volume = Math.Floor(rawContracts / meta.VolUnit) * meta.VolUnit;
            }
            else
            {
                // Celé kontrakty.
                volume = Math.Floor(rawContracts);
            }

            // Checked after flooring. A quantity below one volume step floors to 0 and fails here
            // whenever MinVol is above zero; the message lists the inputs of the conversion.
            if (volume < meta.MinVol)
            {
                return OrderExecutionResult.Failed(
                    $"{StringTable.CachedString733()}{intent.Quantity.Value}{StringTable.CachedString734()}{instrument.BaseAsset}{StringTable.CachedString735()}{volume}{StringTable.CachedString736()}{meta.MinVol}{StringTable.GetString360()}{StringTable.CachedString737()}{meta.ContractSize}{StringTable.CachedString738()}{meta.VolUnit}{StringTable.CachedString726()}",
                    timestamp: DateTimeOffset.UtcNow);
            }

            // ReduceOnly chooses the closing side codes. Example: a reduce-only Sell maps to 4
            // (close long) and a plain Sell maps to 3 (open short).
            var side = MapSide(intent.Side, intent.ReduceOnly);
            var openType = marginModeCache.GetOrDefault(symbol);
            // openType 1 = isolated margin, jen tam posíláme leverage.
            int? leverage = openType == 1
                ? leverageCache.GetOrDefault(symbol)
                : null;

            // Podmíněné typy (stop / take-profit) jdou přes plan-order endpoint.
            var isConditionalLimit =
                intent.Type is OrderType.StopMarket or OrderType.StopLimit or OrderType.TakeProfitMarket or OrderType.TakeProfitLimit;
            // Volume, side, margin mode and leverage are worked out before this branch so the
            // plan-order path reuses them unchanged.
            if (isConditionalLimit)
            {
                return await ExecuteStrategyPlanOrder(intent, symbol, side, openType, leverage, volume, meta, credentials, cancellationToken).ConfigureAwait(false);
            }

            // Stop and take-profit types never reach this line; any other type without an explicit
            // mapping is sent as limit (1).
            var type = MapOrderType(intent.Type);

            // Price is copied even for market orders. Leverage and ExternalOid may be null and are
            // then left out of the JSON by the serializer options.
            var bodyObj = new MexcFuturesOrderRequest
            {
                Symbol = symbol,
                Price = intent.Price.Value,
                Volume = volume,
                Leverage = leverage,
                Side = side,
                Type = type,
                OpenType = openType,
                ExternalOid = intent.PendingClientOrderId,
            };

            // The options drop null fields, so leverage is absent for non-isolated margin and
            // externalOid is absent when the intent has no pending client id.
            var body = JsonSerializer.Serialize(bodyObj, MexcFuturesSerializerOptions);

            Logger.LogInformation(StringTable.CachedString739(), symbol, side, intent.Side, intent.ReduceOnly, type, intent.Quantity.Value, instrument.BaseAsset, volume, meta.ContractSize, meta.VolUnit, intent.Price.Value, openType, leverage?.ToString() ?? StringTable.CachedString740());

            try
            {
                // An HTTP-level failure surfaces as HttpRequestException and is handled by the
                // inner catch. Deserialization or other errors go to the outer catch instead.
                var result = await PostSigned<MexcFuturesOrderResponseDto>(StringTable.CachedString741(), body, credentials, cancellationToken).ConfigureAwait(false);

                Logger.LogInformation(StringTable.CachedString742(), result.OrderId, symbol);

                // The exchange order id comes from the response; the client id is the intent's
                // pending id, or an empty string when it has none.
                return OrderExecutionResult.Succeeded(
                    result.OrderId,
                    intent.PendingClientOrderId ?? string.Empty,
                    StringTable.GetString407(),
                    timestamp: DateTimeOffset.UtcNow);
            }
            catch (HttpRequestException ex)
            {
                // Prefer the message mapped from an exchange error code; fall back to the raw
                // exception text when no code is found or the code is unknown.
                var errorMessage = TryMapMexcErrorMessage(ex.Message) ?? ex.Message;
                Logger.LogError(ex, StringTable.CachedString743(), ex.Message);
                return OrderExecutionResult.Failed(errorMessage, timestamp: DateTimeOffset.UtcNow);
            }
        }
        catch (Exception ex)
        {
            // Last-resort handler for the whole method, including the awaited calls made before
            // the HTTP request.
            Logger.LogError(ex, StringTable.CachedString744());
            return OrderExecutionResult.Failed(ex.Message, timestamp: DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Stop / take-profit intent → podmíněný plan-order. Pro protektivní SL/TP ze strategie
    /// se směr triggeru odvozuje ze strany a typu, jinak ze stop ceny vůči středu knihy z intentu.
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteStrategyPlanOrder(
        OrderIntent intent,
        string symbol,
        int side,
        int openType,
        int? leverage,
        decimal volume,
        MexcFuturesContractMetadata meta,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // StopPrice is the trigger and must be positive. Price needs no check here: Validate
        // already required Price > 0 for every non-Market type, and all four conditional types are
        // non-Market.
        if (intent.StopPrice is null || intent.StopPrice.Value <= 0m)
        {
            return OrderExecutionResult.Failed(StringTable.CachedString745(), timestamp: DateTimeOffset.UtcNow);
        }

        // triggerType 1 = cena nad trigger, 2 = cena pod trigger
        int triggerType;
        // Execute calls this method only for the four conditional types, so in practice this flag
        // reduces to whether the intent came from a strategy.
        var isProtective =
            intent.Source == OrderIntentSource.Strategy &&
            (intent.Type is OrderType.TakeProfitMarket or OrderType.TakeProfitLimit or OrderType.StopMarket or OrderType.StopLimit);
        if (isProtective)
        {
            // Direction comes from what the order protects. A sell take-profit (closing a long)
            // fires when price rises to the trigger (1), and a buy take-profit fires on a fall
            // (2). A sell stop fires on a fall (2), and a buy stop fires on a rise (1).
            var isTakeProfit = intent.Type is OrderType.TakeProfitMarket or OrderType.TakeProfitLimit;
            var isSell = intent.Side == OrderSide.Sell;
            if (isTakeProfit)
                triggerType = isSell ? 1 : 2;
            else
                triggerType = isSell ? 2 : 1;
        }
        else
        {
            var bestBid = intent.BestBidPrice;
            var bestAsk = intent.BestAskPrice;
            // Reference price is the mid when both sides are known, e.g. bid 99 and ask 101 give
            // 100. With only one side present that side is used; with neither present the order is
            // refused.
            decimal? executionPrice = bestBid is not null && bestAsk is not null
                ? (bestBid.Value + bestAsk.Value) / 2m
                : bestAsk ?? bestBid;
            if (executionPrice is null || executionPrice.Value <= 0m)
            {
                return OrderExecutionResult.Failed(
                    StringTable.CachedString746(),
                    timestamp: DateTimeOffset.UtcNow);
            }

            // Example: a stop at 105 against a mid of 100 gives 1 (fire on rise), and a stop at 95
            // gives 2. A stop exactly at the mid also gives 2.
            triggerType = intent.StopPrice.Value > executionPrice.Value ? 1 : 2;
        }

        var isMarketType = intent.Type is OrderType.StopMarket or OrderType.TakeProfitMarket;
        // orderType 5 = MARKET (Price odeslán jako null), 1 = LIMIT (Price = cena intentu)
        var orderType = isMarketType ? 5 : 1;
        // For market execution Price stays null and is omitted by the serializer; for limit
        // execution the intent's Price is sent.
        decimal? executionPriceBody = isMarketType ? null : intent.Price.Value;

        // ExecuteCycle and Trend are fixed values, the same ones ReplacePlanOrder sends. Volume
        // and leverage are the ones computed in Execute.
        var bodyObj = new MexcFuturesPlanOrderRequest
        {
            Symbol = symbol,
            TriggerPrice = intent.StopPrice.Value,
            TriggerType = triggerType,
            ExecuteCycle = 2,
            Trend = 1,
            OrderType = orderType,
            Price = executionPriceBody,
            Side = side,
            OpenType = openType,
            Volume = volume,
            Leverage = leverage,
        };

        // Uses the shared options, so a null Price or Leverage is left out of the body.
        var body = JsonSerializer.Serialize(bodyObj, MexcFuturesSerializerOptions);

        Logger.LogInformation(
            StringTable.CachedString747(),
            symbol, side, intent.Side, intent.ReduceOnly, intent.Source, intent.StopPrice.Value,
            triggerType == 1 ? StringTable.CachedString749() : StringTable.CachedString748(),
            orderType == 5 ? StringTable.CachedString751() : StringTable.CachedString750(),
            executionPriceBody?.ToString() ?? StringTable.CachedString740(),
            intent.Quantity.Value, intent.Instrument.BaseAsset, volume,
            openType, leverage?.ToString() ?? StringTable.CachedString740());

        try
        {
            // Posts to the plan-order endpoint. The response is read with the same DTO as plain
            // orders, for its OrderId.
            var result = await PostSigned<MexcFuturesOrderResponseDto>(
                StringTable.CachedString752(),
                body,
                credentials,
                cancellationToken).ConfigureAwait(false);

            // Recorded only after the post succeeds. Cancel relies on this registry to route the
            // id to the plan-order cancel endpoint.
            planOrderRegistry.Add(result.OrderId);

            // Per-order registr (SL|TP) pro protektivní ordery strategie.
            if (intent.Source == OrderIntentSource.Strategy)
            {
                // Stop types are stored as Sl and take-profit types as Tp, keyed by symbol and
                // exchange order id, so protective tracking can tell them apart.
                var kind = intent.Type switch
                {
                    OrderType.StopLimit or OrderType.StopMarket => TradeSystem.Core.Trading.ActiveOrderKind.Sl,
                    OrderType.TakeProfitLimit or OrderType.TakeProfitMarket => TradeSystem.Core.Trading.ActiveOrderKind.Tp,
                    _ => (TradeSystem.Core.Trading.ActiveOrderKind?)null,
                };
                if (kind.HasValue)
                {
                    protectivePersistence.Set(symbol, result.OrderId, kind.Value);
                }
            }

            Logger.LogInformation(
                StringTable.CachedString753(),
                result.OrderId, symbol, intent.StopPrice.Value);

            // Success reports the plan order id. The client id is the pending id or an empty
            // string, as in the plain path.
            return OrderExecutionResult.Succeeded(
                result.OrderId,
                intent.PendingClientOrderId ?? string.Empty,
                StringTable.GetString407(),
                timestamp: DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException ex)
        {
            // Same error mapping as the plain order path. There is no outer catch in this method,
            // so other exceptions propagate to Execute's handler.
            var errorMessage = TryMapMexcErrorMessage(ex.Message) ?? ex.Message;
            Logger.LogError(ex, StringTable.CachedString754(), ex.Message);
            return OrderExecutionResult.Failed(errorMessage, timestamp: DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Checks only the symbol, a positive quantity, and a positive price for any type other than
    /// Market. StopPrice and the book prices are checked later in the plan-order path.
    /// </summary>
    public (bool isValid, string? errorMessage) Validate(OrderIntent intent)
    {
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
        {
            return (false, StringTable.GetString427());
        }

        if (intent.Quantity.Value <= 0)
        {
            return (false, StringTable.GetString428());
        }

        if (intent.Type != OrderType.Market)
        {
            if (intent.Price.Value <= 0)
            {
                return (false, StringTable.GetString429());
            }
        }

        return (true, null);
    }

    /// <summary>
    /// Routing rules: known plan orders go straight to the plan cancel; other orders try the
    /// standard cancel first. The plan cancel is tried as a fallback only when the standard cancel
    /// fails and the active-order store does not know the order.
    /// </summary>
    public async Task<OrderCancelResult> Cancel(string symbol, long? orderId, string? clientOrderId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Credentials are checked before the order id, so a missing id with missing
            // credentials reports the credential error.
            var credentials = await credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
            if (credentials is null || !credentials.IsValid)
            {
                return OrderCancelResult.Failed(StringTable.GetString695());
            }

            // A client order id alone is not enough; every cancel endpoint used here takes the
            // exchange order id.
            if (orderId is null)
            {
                return OrderCancelResult.Failed(StringTable.CachedString716());
            }

            // Plan-order (v registru nebo lokálně označený jako plan) ruší plan-order endpoint,
            // ostatní standardní cancel.
            var localOrder = activeOrderStore.Get(orderId.Value, symbol);
            // Either source is enough: the registry filled when plan orders are placed, or a local
            // active order whose Kind is Plan.
            var isPlanOrder = planOrderRegistry.Contains(orderId.Value)
                || (localOrder.HasValue && localOrder.Value.Kind == TradeSystem.Core.Trading.ActiveOrderKind.Plan);
            if (isPlanOrder)
            {
                return await ExecutePlanOrderCancelFlow(symbol, orderId.Value, clientOrderId, credentials, cancellationToken).ConfigureAwait(false);
            }

            var cancelResult = await ExecuteOrderCancelFlow(symbol, orderId.Value, clientOrderId, credentials, cancellationToken).ConfigureAwait(false);
            // If the standard cancel fails for an order the store knows as non-plan, that failure
            // is returned as is, with no plan fallback.
            if (cancelResult.Success || localOrder.HasValue)
            {
                return cancelResult;
            }

            // Standardní cancel selhal a order lokálně neznáme — zkusíme ho zrušit jako plan-order.
            Logger.LogInformation(StringTable.CachedString717(), orderId.Value, cancelResult.ErrorMessage);
            // Second attempt for an order unknown locally. Its result is returned as is; the
            // standard cancel's error is only logged.
            return await ExecutePlanOrderCancelFlow(symbol, orderId.Value, clientOrderId, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catches failures from the credential store and anything else not turned into a
            // result by the flows.
            Logger.LogError(ex, StringTable.CachedString718());
            return OrderCancelResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Success means the signed POST did not throw. The JsonElement response body is not inspected.
    /// </summary>
    private async Task<OrderCancelResult> ExecutePlanOrderCancelFlow(
        string symbol,
        long orderId,
        string? clientOrderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // The body is a JSON array holding one symbol and order id pair. It is serialized with
        // default options, not the shared null-ignoring ones.
        var contentJson = JsonSerializer.Serialize(new[]
        {
            new MexcFuturesPlanOrderCancelItem { Symbol = symbol, OrderId = orderId },
        });

        Logger.LogInformation(StringTable.CachedString719(), symbol, orderId);

        try
        {
            await PostSigned<JsonElement>(StringTable.CachedString720(), contentJson, credentials, cancellationToken).ConfigureAwait(false);

            // Z registrů odebereme (idempotentní).
            planOrderRegistry.Remove(orderId);
            // The protective SL/TP entry for this id is cleared too, so tracking does not keep a
            // cancelled order. This runs only after a successful cancel.
            protectivePersistence.Remove(orderId);
            Logger.LogInformation(StringTable.CachedString721(), orderId);
            // Reports the requested id, since the plan cancel response is not read.
            return OrderCancelResult.Succeeded(orderId, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException ex)
        {
            var mapped = TryMapMexcErrorMessage(ex.Message) ?? ex.Message;
            Logger.LogError(ex, StringTable.CachedString722(), ex.Message);
            return OrderCancelResult.Failed(mapped);
        }
    }

    /// <summary>
    /// Even when HTTP succeeds, the body is a list of per-order results that can still report an
    /// error for the order.
    /// </summary>
    private async Task<OrderCancelResult> ExecuteOrderCancelFlow(
        string symbol,
        long orderId,
        string? clientOrderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // The body is a bare JSON array holding the single order id.
        var bodyJson = JsonSerializer.Serialize(new[] { orderId });

        Logger.LogInformation(StringTable.CachedString723(), symbol, orderId);

        try
        {
            var responses = await PostSigned<List<MexcFuturesCancelResponseDto>>(StringTable.CachedString724(), bodyJson, credentials, cancellationToken).ConfigureAwait(false);
            // Only the first entry is examined. An empty list leaves response null, and the cancel
            // is then treated as successful.
            var response = responses.Count > 0 ? responses[0] : null;

            if (response is not null && response.ErrorCode != 0)
            {
                // The detailed text includes the exchange message and code when a message exists;
                // otherwise it is the marker prefix followed by the code.
                var errorMessage = !string.IsNullOrEmpty(response.ErrorMsg)
                    ? $"{response.ErrorMsg}{StringTable.CachedString725()}{response.ErrorCode}{StringTable.CachedString726()}"
                    : $"{StringTable.GetString519()}{response.ErrorCode}";
                Logger.LogWarning(StringTable.CachedString727(), orderId, errorMessage);
                // The marker prefix and code are rebuilt so TryMapMexcErrorMessage can parse the
                // code. A known code yields its mapped text; an unknown one falls back to the
                // detailed message.
                return OrderCancelResult.Failed(TryMapMexcErrorMessage($"{StringTable.GetString519()}{response.ErrorCode}") ?? errorMessage);
            }

            // Uses the id echoed by the exchange when it is positive. Otherwise, for a null
            // response or an id of 0, it uses the id that was requested.
            var cancelledId = response?.OrderId > 0 ? response.OrderId : orderId;
            Logger.LogInformation(StringTable.CachedString728(), cancelledId);
            return OrderCancelResult.Succeeded(cancelledId, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException ex)
        {
            var errorMessage = TryMapMexcErrorMessage(ex.Message) ?? ex.Message;
            Logger.LogError(ex, StringTable.CachedString729(), ex.Message);
            return OrderCancelResult.Failed(errorMessage);
        }
    }

    /// <summary>
    /// Modify podle druhu orderu:
    ///  - <see cref="ActiveOrderKind.Standard"/>: MEXC nemá in-place modify, proto cancel + nový limit order.
    ///  - <see cref="ActiveOrderKind.Plan"/>: zrušení plan-orderu a založení nového s novou trigger cenou.
    /// Jiné druhy se odmítají.
    /// </summary>
    public async Task<OrderModifyResult> Modify(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        ActiveOrderKind kind = ActiveOrderKind.Standard,
        CancellationToken cancellationToken = default)
    {
        // Only Standard and Plan can be modified; any other kind fails before any validation or
        // network call.
        if (kind != ActiveOrderKind.Standard && kind != ActiveOrderKind.Plan)
        {
            return OrderModifyResult.Failed($"{StringTable.CachedString755()}{kind}");
        }

        // All argument checks come before any network call, so invalid input never cancels
        // anything.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderModifyResult.Failed(StringTable.GetString427());
        }

        if (orderId is null)
        {
            return OrderModifyResult.Failed(StringTable.CachedString756());
        }

        if (newPrice <= 0m)
        {
            return OrderModifyResult.Failed(StringTable.CachedString757());
        }

        if (quantity <= 0m)
        {
            return OrderModifyResult.Failed(StringTable.GetString428());
        }

        Logger.LogInformation(
            StringTable.CachedString758(),
            symbol, orderId, newPrice, quantity, side, kind);

        // The plan path fetches credentials itself because ModifyPlanOrder posts directly. The
        // standard path does not, because Cancel and PlaceOrder each fetch their own.
        if (kind == ActiveOrderKind.Plan)
        {
            var credentials = await credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
            if (credentials is null || !credentials.IsValid)
            {
                return OrderModifyResult.Failed(StringTable.GetString695());
            }

            return await ModifyPlanOrder(symbol, orderId.Value, clientOrderId, newPrice, quantity, side, credentials, cancellationToken).ConfigureAwait(false);
        }

        // This goes through the public Cancel, so its registry routing and plan fallback also
        // apply to a Standard-kind modify.
        var cancelResult = await Cancel(symbol, orderId, clientOrderId, cancellationToken).ConfigureAwait(false);
        if (!cancelResult.Success)
        {
            Logger.LogWarning(StringTable.CachedString759(), symbol, orderId, cancelResult.ErrorMessage);
            return OrderModifyResult.Failed(
                StringTable.CachedString760() + cancelResult.ErrorMessage,
                cancelResult.ErrorCode);
        }

        // Reduce-only is worked out from the cached position, not passed in. Example: position +2
        // with Sell is reduce-only and maps to side 4; position 0 is never reduce-only, so Sell
        // opens a short (3).
        var positionAmt = positionCache.GetPositionAmt(symbol);
        var reduceOnly = positionAmt > 0m && side == OrderSide.Sell
                        || positionAmt < 0m && side == OrderSide.Buy;

        Logger.LogInformation(
            StringTable.CachedString761(),
            reduceOnly, positionAmt);

        // The replacement is always a limit order with no client id, so no externalOid is sent and
        // the result's client id is empty.
        var submitResult = await PlaceOrder(symbol, newPrice, quantity, side, OrderType.Limit, reduceOnly, null, cancellationToken).ConfigureAwait(false);

        // The cancel above already succeeded, so when this fails no order remains; the failure
        // message wraps the submit error.
        if (!submitResult.Success || submitResult.OrderId is null)
        {
            Logger.LogError(
                StringTable.CachedString762(),
                symbol, orderId, submitResult.ErrorMessage);
            return OrderModifyResult.Failed(
                StringTable.CachedString763() + submitResult.ErrorMessage + StringTable.CachedString764(),
                submitResult.ErrorCode,
                submitResult.ResponseTimestamp);
        }

        Logger.LogInformation(
            StringTable.CachedString765(),
            orderId, submitResult.OrderId);
        // Success reports the new exchange order id, which differs from the cancelled orderId.
        return OrderModifyResult.Succeeded(
            submitResult.OrderId.Value,
            submitResult.ClientOrderId ?? string.Empty,
            submitResult.ResponseTimestamp);
    }

    /// <summary>
    /// A reduced form of Execute's plain-order path, used by Modify. It has the same WS gate,
    /// credential check, volume rounding and margin mapping, but no position-mode refresh and no
    /// IsValidForMarket check. Every exception becomes a failed result, and nothing is logged here.
    /// </summary>
    private async Task<OrderExecutionResult> PlaceOrder(
        string symbol,
        decimal price,
        decimal quantity,
        OrderSide side,
        OrderType orderType,
        bool reduceOnly,
        string? clientOrderId,
        CancellationToken cancellationToken)
    {
        try
        {
            if (privateWsClient != null && !privateWsClient.IsAuthenticated)
            {
                return OrderExecutionResult.Failed(StringTable.CachedString780(), timestamp: DateTimeOffset.UtcNow);
            }

            var credentials = await credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
            if (credentials is null || !credentials.IsValid)
                return OrderExecutionResult.Failed(StringTable.GetString695(), timestamp: DateTimeOffset.UtcNow);

            var meta = metadataCache.GetOrDefault(symbol);
            // Same floor-to-VolUnit conversion as Execute. Example: quantity 1.25 with
            // ContractSize 0.1 and VolUnit 5 gives 12.5, which floors to 10.
            var rawContracts = quantity / meta.ContractSize;
            var volume = meta.VolUnit > 1m
                ? Math.Floor(rawContracts / meta.VolUnit) * meta.VolUnit
                : Math.Floor(rawContracts);

            if (volume < meta.MinVol)
            {
                return OrderExecutionResult.Failed(
                    $"{StringTable.CachedString733()}{quantity}{StringTable.CachedString770()}{volume}{StringTable.CachedString771()}{StringTable.CachedString772()}{meta.MinVol}{StringTable.CachedString726()}",
                    timestamp: DateTimeOffset.UtcNow);
            }

            var mexcSide = MapSide(side, reduceOnly);
            var type = MapOrderType(orderType);
            var openType = marginModeCache.GetOrDefault(symbol);
            int? leverage = openType == 1
                ? leverageCache.GetOrDefault(symbol)
                : null;

            // With a null clientOrderId, ExternalOid is omitted from the serialized body.
            var bodyObj = new MexcFuturesOrderRequest
            {
                Symbol = symbol,
                Price = price,
                Volume = volume,
                Leverage = leverage,
                Side = mexcSide,
                Type = type,
                OpenType = openType,
                ExternalOid = clientOrderId,
            };

            var body = JsonSerializer.Serialize(bodyObj, MexcFuturesSerializerOptions);

            var result = await PostSigned<MexcFuturesOrderResponseDto>(StringTable.CachedString741(), body, credentials, cancellationToken).ConfigureAwait(false);
            return OrderExecutionResult.Succeeded(
                result.OrderId,
                clientOrderId ?? string.Empty,
                StringTable.GetString407(),
                timestamp: DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException ex)
        {
            var errorMessage = TryMapMexcErrorMessage(ex.Message) ?? ex.Message;
            return OrderExecutionResult.Failed(errorMessage, timestamp: DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            return OrderExecutionResult.Failed(ex.Message, timestamp: DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Modify plan-orderu: zrušení stávajícího a založení nového s novou trigger cenou.
    /// </summary>
    private async Task<OrderModifyResult> ModifyPlanOrder(
        string symbol,
        long orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Calls the plan cancel flow directly rather than Cancel, so there is no standard-endpoint
        // fallback here. A successful cancel also removes the id from both registries.
        var cancelResult = await ExecutePlanOrderCancelFlow(symbol, orderId, clientOrderId, credentials, cancellationToken).ConfigureAwait(false);
        if (!cancelResult.Success)
        {
            Logger.LogWarning(StringTable.CachedString766(), symbol, orderId, cancelResult.ErrorMessage);
            return OrderModifyResult.Failed(
                StringTable.CachedString767() + cancelResult.ErrorMessage,
                cancelResult.ErrorCode);
        }

        // The new plan order is created from newPrice as its trigger. The original clientOrderId
        // is not carried over.
        return await ReplacePlanOrder(symbol, newPrice, quantity, side, credentials, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The new order's direction comes from the live order book rather than from an intent. Any
    /// failure becomes a failed result that wraps the error message.
    /// </summary>
    private async Task<OrderModifyResult> ReplacePlanOrder(
        string symbol,
        decimal triggerPrice,
        decimal quantity,
        OrderSide side,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // Mid of best bid and ask when both exist, otherwise whichever side exists. Example:
            // bid 49.5 and ask 50.5 give 50; a trigger of 52 then gives triggerType 1.
            var (bestBid, bestAsk) = orderBookStateProvider.GetBestPrices(symbol);
            decimal? referencePrice = bestBid is not null && bestAsk is not null
                ? (bestBid.Value + bestAsk.Value) / 2m
                : bestAsk ?? bestBid;
            // Without a usable book price the replacement is refused, after the old plan order has
            // already been cancelled.
            if (referencePrice is null || referencePrice.Value <= 0m)
            {
                return OrderModifyResult.Failed(StringTable.CachedString768());
            }

            // triggerType 1 = cena nad trigger, 2 = cena pod trigger
            var triggerType = triggerPrice > referencePrice.Value ? 1 : 2;

            // Same floor-to-VolUnit conversion used elsewhere in the class.
            var meta = metadataCache.GetOrDefault(symbol);
            var rawContracts = quantity / meta.ContractSize;
            var volume = meta.VolUnit > 1m
                ? Math.Floor(rawContracts / meta.VolUnit) * meta.VolUnit
                : Math.Floor(rawContracts);

            // The MinVol check runs after the cancel, so a quantity that is too small also leaves
            // no plan order in place.
            if (volume < meta.MinVol)
            {
                return OrderModifyResult.Failed(
                    $"{StringTable.CachedString769()}{quantity}{StringTable.CachedString770()}{volume}{StringTable.CachedString771()}{StringTable.CachedString772()}{meta.MinVol}{StringTable.CachedString773()}");
            }

            // The side is inferred from the cached position, as in the standard Modify path, and
            // execution is always market (type 5), whatever the original plan order was.
            var positionAmt = positionCache.GetPositionAmt(symbol);
            var reduceOnly = positionAmt > 0m && side == OrderSide.Sell
                            || positionAmt < 0m && side == OrderSide.Buy;
            var mexcSide = MapSide(side, reduceOnly);
            var openType = marginModeCache.GetOrDefault(symbol);
            int? leverage = openType == 1
                ? leverageCache.GetOrDefault(symbol)
                : null;

            // Price is null because OrderType is fixed at 5. ExecuteCycle and Trend match the
            // values in ExecuteStrategyPlanOrder.
            var bodyObj = new MexcFuturesPlanOrderRequest
            {
                Symbol = symbol,
                TriggerPrice = triggerPrice,
                TriggerType = triggerType,
                ExecuteCycle = 2,
                Trend = 1,
                OrderType = 5,
                Price = null,
                Side = mexcSide,
                OpenType = openType,
                Volume = volume,
                Leverage = leverage,
            };

            var body = JsonSerializer.Serialize(bodyObj, MexcFuturesSerializerOptions);

            Logger.LogInformation(
                StringTable.CachedString774(),
                symbol, mexcSide, triggerPrice,
                triggerType == 1 ? StringTable.CachedString749() : StringTable.CachedString748(),
                volume, openType, leverage?.ToString() ?? StringTable.CachedString740());

            // Same plan-order endpoint and response DTO as ExecuteStrategyPlanOrder.
            var result = await PostSigned<MexcFuturesOrderResponseDto>(StringTable.CachedString752(), body, credentials, cancellationToken).ConfigureAwait(false);

            // The new id goes into the plan registry so later cancels route correctly; protective
            // persistence is not written in this method.
            planOrderRegistry.Add(result.OrderId);
            Logger.LogInformation(StringTable.CachedString775(), result.OrderId, triggerPrice);
            // The replacement carries no client order id, so an empty string is returned.
            return OrderModifyResult.Succeeded(result.OrderId, string.Empty, DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException ex)
        {
            // An HTTP failure keeps the mapped exchange message inside the wrapper text. No error
            // code is passed on.
            var errorMessage = TryMapMexcErrorMessage(ex.Message) ?? ex.Message;
            Logger.LogError(ex, StringTable.CachedString776(), ex.Message);
            return OrderModifyResult.Failed(
                StringTable.CachedString777() + errorMessage + StringTable.CachedString778(),
                null,
                DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            // Any other failure, e.g. from the order book provider or the caches, is wrapped the
            // same way.
            Logger.LogError(ex, StringTable.CachedString779());
            return OrderModifyResult.Failed(
                StringTable.CachedString777() + ex.Message + StringTable.CachedString778(),
                null,
                DateTimeOffset.UtcNow);
        }
    }

    // MEXC side: 1 = open long, 2 = close short, 3 = open short, 4 = close long.
    private static int MapSide(OrderSide side, bool reduceOnly)
    {
        // Reduce-only chooses the closing codes: Sell returns 4 and Buy returns 2. Otherwise Buy
        // returns 1 and any other side returns 3.
        if (reduceOnly)
        {
            return side == OrderSide.Sell ? 4 : 2;
        }

        return side == OrderSide.Buy ? 1 : 3;
    }

    // MEXC type: 1 = limit, 2 = post-only, 5 = market.
    private static int MapOrderType(OrderType type) => type switch
    {
        OrderType.Limit => 1,
        OrderType.Market => 5,
        OrderType.PostOnly => 2,
        _ => 1,
    };

    /// <summary>
    /// Extracts a numeric exchange error code from free text and turns it into a message. It
    /// returns null for empty input, when the marker is missing, when no digits follow it, or when
    /// the code is unknown, so callers can fall back to the raw text.
    /// </summary>
    private static string? TryMapMexcErrorMessage(string? message)
    {
        if (string.IsNullOrEmpty(message))
            return null;

        // Case-insensitive search for the first occurrence of the marker only; later occurrences
        // are ignored.
        var index = message.IndexOf(StringTable.GetString519(), StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return null;

        // Digits are read from five characters past where the marker starts. Example: with the
        // marker at index 8, reading starts at 13, and a run "2005," yields 2005.
        var start = index + 5;
        var end = start;
        while (end < message.Length && char.IsDigit(message[end]))
            end++;

        // No digit right at the start position means there is no code.
        if (end == start)
            return null;

        // TryParse returns false for a digit run too long for an int, and the method then returns
        // null instead of throwing.
        if (!int.TryParse(message.AsSpan(start, end - start), out var code))
            return null;

        // Only the listed codes have messages; any other parsed code returns null.
        return code switch
        {
            401 => StringTable.GetString520(),
            402 => StringTable.GetString521(),
            406 => StringTable.GetString522(),
            510 => StringTable.GetString523(),
            600 => StringTable.GetString524(),
            701 => StringTable.GetString525(),
            702 => StringTable.GetString526(),
            703 => StringTable.GetString527(),
            704 => StringTable.GetString528(),
            1001 => StringTable.GetString529(),
            1002 => StringTable.GetString530(),
            2001 => StringTable.GetString531(),
            2002 => StringTable.GetString532(),
            2005 => StringTable.GetString533(),
            2006 => StringTable.GetString534(),
            2007 => StringTable.GetString535(),
            2008 => StringTable.GetString536(),
            2009 => StringTable.GetString537(),
            2011 => StringTable.GetString538(),
            2015 => StringTable.GetString539(),
            2018 => StringTable.GetString540(),
            2021 => StringTable.GetString541(),
            2022 => StringTable.GetString542(),
            2026 => StringTable.GetString543(),
            2027 => StringTable.GetString544(),
            2029 => StringTable.GetString545(),
            2030 => StringTable.GetString546(),
            2040 => StringTable.GetString547(),
            2041 => StringTable.GetString548(),
            6001 => StringTable.GetString549(),
            6002 => StringTable.GetString550(),
            _ => null,
        };
    }

    // Sdílená serializace pro Futures api/v1.
    private static readonly JsonSerializerOptions MexcFuturesSerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
