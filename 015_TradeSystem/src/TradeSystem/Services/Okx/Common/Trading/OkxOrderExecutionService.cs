/*
 * Places, cancels and amends OKX V5 orders for one market type (spot or swap) fixed at
 * construction. It turns OrderIntent values and modify or cancel arguments into signed requests
 * through the inherited GetSigned and PostSigned helpers, then maps the JSON replies into
 * OrderExecutionResult, OrderCancelResult or OrderModifyResult. Each public entry point checks its
 * arguments first, then loads credentials from storage, and only then calls the exchange.
 * Stop-loss and take-profit intents go to the algo endpoint and all other types go to the regular
 * order endpoint; Cancel tries the algo path before the regular one. The account's trade mode is
 * read once, cached in a volatile field behind a semaphore, and sent with every new order, while
 * swap quantities in coins are divided by the contract size to get contracts.
 */
using System.Globalization;
using AlgoOrderModels;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Okx.Swap.MarketData;

namespace TradeSystem.Services.Okx.Common.Trading;

/// <summary>
/// Сервис выставления ордеров OKX V5
/// Поддерживает как SPOT, так и SWAP инструменты
/// Документация: https://www.okx.com/docs-v5/en/#order-book-trading-trade-post-place-order
/// </summary>
public sealed class OkxOrderExecutionService : OkxAuthenticatedHttpService, IOrderExecutionService
{
    /// <summary>
    /// Instrument type given to the constructor; in this class it is used only in the startup log
    /// line.
    /// </summary>
    private readonly string _instType;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Supplies best bid and ask for GetDesiredSideHint, which Modify uses to decide whether a
    /// conditional order is amended in place or cancelled and placed again.
    /// </summary>
    private readonly IOrderBookStateProvider _orderBookStateProvider;

    // Кэшированный режим торговли аккаунта (tdMode)
    private volatile string? _accountTypeName;
    /// <summary>
    /// A single-permit semaphore that serialises the slow path of ResolveAccountModeAsync, so
    /// concurrent first callers send one account-config request instead of several. Readers of the
    /// volatile _accountTypeName above skip the semaphore once a non-null value is stored.
    /// </summary>
    private readonly SemaphoreSlim _accountTypeLock = new(1, 1);

    /// <summary>
    /// Chooses between the spot and swap branches throughout: contract conversion, tgtCcy,
    /// reduceOnly, posSide and the fallback mode used when the account lookup fails.
    /// </summary>
    private readonly MarketType _marketType;

    // Сервис инструментов SWAP — источник ctVal для пересчёта количества в контракты.
    // Для SPOT не используется.
    private readonly OkxSwapInstrumentService? _swapInstrumentService;

    /// <summary>
    /// The same table entry is the key passed to the credential storage in Execute, Cancel and
    /// Modify, so credentials are always looked up under this exchange id.
    /// </summary>
    public string ExchangeId => StringTable.GetString2();
    public MarketType MarketType => _marketType;

    /// <summary>
    /// Passed as the first argument to nearly every log call. Swap gets one label and any other
    /// market type gets the other.
    /// </summary>
    protected override string MarketTypeLabel => MarketType == MarketType.Swap ? StringTable.GetString107() : StringTable.GetString106();
    /// <summary>
    /// swapInstrumentService is optional. Without it, GetContractSize returns 1, so Modify and the
    /// conditional amend and replace paths send the quantity without converting it to contracts.
    /// </summary>
    public OkxOrderExecutionService(
        HttpClient httpClient,
        string instType,
        MarketType marketType,
        ICredentialStorage credentialStorage,
        IOrderBookStateProvider orderBookStateProvider,
        ILogger<OkxOrderExecutionService> logger,
        IServerTimeSynchronizer timeSynchronizer,
        OkxSwapInstrumentService? swapInstrumentService = null)
        : base(httpClient, logger, timeSynchronizer)
    {
        _instType = instType;
        _marketType = marketType;
        _credentialStorage = credentialStorage;
        _orderBookStateProvider = orderBookStateProvider;
        _swapInstrumentService = swapInstrumentService;

        Logger.LogInformation(StringTable.GetString250(), MarketTypeLabel, _instType);
    }

    /// <summary>
    /// Contract size для пересчёта quantity (в монетах) в contracts.
    /// Для SPOT всегда 1 (нет деривативов); для SWAP берётся из кэша инструментов.
    /// </summary>
    private decimal GetContractSize(string symbol)
    {
        // Returns 1 for non-swap services or when no instrument service was given. Callers treat a
        // size of 1 or of zero and below as "no conversion". For example, a contract size of 0.01
        // turns a quantity of 0.5 into 50 in Modify.
        if (_marketType != MarketType.Swap || _swapInstrumentService == null) return 1m;
        return _swapInstrumentService.GetContractSizeOrDefault(symbol);
    }

    /// <summary>
    /// Определяет режим торговли (tdMode) аккаунта OKX по конфигурации аккаунта.
    /// Результат кэшируется на время жизни сервиса.
    /// </summary>
    internal async Task<string?> ResolveAccountModeAsync(ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Быстрый путь — если уже кэширован, просто возвращаем
        var cached = _accountTypeName;
        // The volatile field is read once into a local, so the null check and the returned value
        // refer to the same read.
        if (cached != null)
            return cached;

        // Медленный путь — захватываем семафор, чтобы не получить несколько параллельных запросов
        await _accountTypeLock.WaitAsync(cancellationToken);
        // WaitAsync is outside the try so that a cancellation while waiting throws before the
        // semaphore is held. Release in finally then runs only after a successful wait.
        try
        {
            // Двойная проверка — мог выполниться пока ждали семафор
            cached = _accountTypeName;
            if (cached != null)
                return cached;

            var resolved = await ReadAccountModeAsync(credentials, cancellationToken);
            // A null result is stored as well. Because null means "not cached", the next order
            // repeats the lookup, while a non-null mode stays for the lifetime of the service.
            _accountTypeName = resolved;
            if (resolved != null)
            {
                Logger.LogInformation(StringTable.GetCachedString436(), MarketTypeLabel, resolved);
            }
            return resolved;
        }
        finally
        {
            _accountTypeLock.Release();
        }
    }

    /// <summary>
    /// Запрашивает конфигурацию аккаунта и выводит из уровня аккаунта (acctLv) режим торговли.
    /// Для деривативов при недопустимом уровне возвращает null.
    /// </summary>
    private async Task<string?> ReadAccountModeAsync(ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // Account configuration is fetched with an empty query string. Any exception from the
            // call falls to the catch below.
            var resolved = await GetSigned<AccountConfigResponse>(
                StringTable.GetString323(), string.Empty, credentials, cancellationToken);

            // A Code other than the GetString19 value, or an empty Data list, counts as a failed
            // lookup. Spot then falls back to a default mode so orders can still go out;
            // derivatives get null, and every order path then fails with a fixed message before
            // posting anything.
            if (resolved.Code != StringTable.GetString19() || resolved.Data == null || resolved.Data.Count == 0)
            {
                Logger.LogWarning(StringTable.GetCachedString446(),
                    MarketTypeLabel,
                    resolved.Code, resolved.Msg);
                return MarketType == MarketType.Spot ? StringTable.GetCachedString447() : null;
            }

            var config = resolved.Data[0];
            // A missing AcctLv falls back to the GetString45 level. For derivatives that level is
            // rejected just below, so a config without a level blocks swap trading.
            var acctLv = config.AcctLv ?? StringTable.GetString45();
            Logger.LogInformation(StringTable.GetCachedString448(),
                MarketTypeLabel,
                acctLv, ResolveAccountTypeLabelRu(acctLv),
                config.PosMode, config.Uid);

            // Для спота режим зависит только от уровня аккаунта
            if (MarketType == MarketType.Spot)
            {
                // For spot, only the GetString252 and GetString253 levels map to the GetString46
                // mode. Every other level gets the same default mode as the failure path.
                return acctLv == StringTable.GetString252() || acctLv == StringTable.GetString253()
                    ? StringTable.GetString46()
                    : StringTable.GetCachedString447();
            }

            // Для деривативов этот уровень аккаунта недопустим
            if (acctLv == StringTable.GetString45())
            {
                Logger.LogError(StringTable.GetCachedString449(), MarketTypeLabel);
                return null;
            }

            // For derivatives, level GetString251 maps to the GetString51 mode and every other
            // accepted level maps to GetString46.
            return acctLv == StringTable.GetString251()
                ? StringTable.GetString51()
                : StringTable.GetString46();
        }
        catch (Exception ex)
        {
            // An exception gets the same fallback as a bad response. Each spot return in this
            // method is non-null, so spot placement is never blocked by the mode lookup.
            Logger.LogError(ex, StringTable.GetCachedString450(),
                MarketTypeLabel);
            return MarketType == MarketType.Spot ? StringTable.GetCachedString447() : null;
        }
    }

    /// <summary>
    /// Название уровня аккаунта OKX (acctLv) для логов.
    /// </summary>
    private static string ResolveAccountTypeLabelRu(string acctLv) =>
        acctLv switch
        {
            var x when x == StringTable.GetString45() => StringTable.GetString254(),
            var x when x == StringTable.GetString251() => StringTable.GetString255(),
            var x when x == StringTable.GetString252() => StringTable.GetString256(),
            var x when x == StringTable.GetString253() => StringTable.GetString257(),
            _ => StringTable.GetString258()
        };

    /// <summary>
    /// The order of steps matters: validation runs before the credential lookup, so a malformed
    /// intent is rejected without touching storage. Only then is the intent routed by order type.
    /// </summary>
    public async Task<OrderExecutionResult> Execute(OrderIntent intent, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.GetCachedString419(), MarketTypeLabel, intent);

        // If Validate reports failure without a message, a fixed table message is used instead.
        var (isValid, error) = Validate(intent);
        if (!isValid)
        {
            Logger.LogWarning(StringTable.GetCachedString420(), MarketTypeLabel, error);
            return OrderExecutionResult.Failed(error ?? StringTable.GetCachedString421());
        }

        // Credentials are read from storage on every call and are not cached here. A null result
        // and one whose IsValid is false are both rejected before any request.
        var credentials = await _credentialStorage.Get(StringTable.GetString2());
        if (credentials == null || !credentials.IsValid)
        {
            var error2 = StringTable.GetCachedString392();
            Logger.LogWarning(StringTable.GetCachedString393(), MarketTypeLabel, error2);
            return OrderExecutionResult.Failed(error2);
        }

        // Для conditional ордеров (SL/TP) используется algo-эндпоинт
        if (IsAlgoOrderType(intent.Type))
        {
            // Only the four stop-loss and take-profit types take this branch. Limit, Market and
            // PostOnlyLimit go to the regular endpoint.
            return await ExecuteConditionalOrderAsync(intent, credentials, cancellationToken);
        }
        else
        {
            return await ExecuteRegularOrderAsync(intent, credentials, cancellationToken);
        }
    }

    /// <summary>
    /// Исполнение обычного ордера
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteRegularOrderAsync(OrderIntent intent, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Everything below runs inside the try. This includes the ArgumentException MapOrderSide
        // throws for an unknown side. Any exception becomes a Failed result with the exception
        // message appended to a fixed prefix.
        try
        {
            var instId = intent.Instrument.Symbol.Value;
            var side = MapOrderSide(intent.Side);
            // Market and PostOnlyLimit map to fixed order types, so their TimeInForce has no
            // effect. Limit orders take their type from the TIF.
            var ordType = ResolveOrderType(intent.Type, intent.TimeInForce);

            // Resolved before any sizing, so an account whose mode cannot be determined never
            // reaches the place endpoint.
            var tdMode = await ResolveAccountModeAsync(credentials, cancellationToken);
            if (tdMode == null)
            {
                return OrderExecutionResult.Failed(StringTable.GetCachedString407());
            }

            var isMarket = intent.Type == OrderType.Market;
            string? tgtCcyOverride = null;

            // Для спота: market-BUY = покупка на сумму в quote-валюте (sz = сумма в quote).
            var isSpotMarketBuy = MarketType == MarketType.Spot
                && isMarket
                && intent.Side == OrderSide.Buy
                && intent.IntendedQuoteAmount is > 0;

            decimal size;
            string sizeStr;
            // A spot market buy with a positive IntendedQuoteAmount ignores Quantity. sz becomes
            // the quote amount truncated to QuotePrecision, or to 2 digits when that is null; for
            // example, 100.456 with precision 2 is sent as 100.45. A quote-amount tgtCcy is also
            // set.
            if (isSpotMarketBuy)
            {
                size = RoundQuantity(intent.IntendedQuoteAmount!.Value,
                    intent.Instrument.QuotePrecision ?? 2);
                sizeStr = FormatDecimal(size);
                tgtCcyOverride = StringTable.GetCachedString427();
                Logger.LogInformation(StringTable.GetCachedString428(),
                    sizeStr, intent.Instrument.QuoteAsset);
            }
            else
            {
                (size, sizeStr) = ComputeOrderSize(intent.Quantity.Value, intent.Instrument);
                // For swap, a size of zero or below means the quantity is smaller than one
                // contract after truncation. For example, 0.005 coins with ctVal 0.01 and
                // precision 0 gives 0.5 and then 0. The order is rejected with a message giving
                // both numbers.
                if (MarketType == MarketType.Swap && size <= 0m)
                {
                    var minimumMessage = BuildBelowMinimumMessage(intent.Quantity.Value, intent.Instrument);
                    Logger.LogWarning(StringTable.GetCachedString429(), minimumMessage);
                    return OrderExecutionResult.Failed(minimumMessage);
                }

                // Only non-swap truncation is logged here. For swap, size is in contracts, not in
                // the intent's units, and ComputeOrderSize logs that conversion itself.
                if (size != intent.Quantity.Value && MarketType != MarketType.Swap)
                {
                    Logger.LogDebug(StringTable.GetCachedString430(),
                        MarketTypeLabel, intent.Quantity.Value, size, intent.Instrument.QuantityPrecision);
                }

                // A spot market order that does not use the quote-amount path gets a different
                // tgtCcy value. This covers sells and buys without IntendedQuoteAmount, and it
                // makes sz be read against that setting.
                if (MarketType == MarketType.Spot && isMarket)
                {
                    tgtCcyOverride = StringTable.GetCachedString431();
                }
            }

            // Market orders carry no price. Every other regular type sends Price, which Validate
            // has already required to be positive.
            var px = isMarket ? null : FormatDecimal(intent.Price.Value);
            // A new GUID is made for each attempt. It is also the fallback client id when the
            // exchange reply has no ClOrdId.
            var clientOrderId = GenerateClientOrderId();
            // reduceOnly is sent only for swap and only when the intent asks for it. Otherwise it
            // stays null rather than false.
            bool? reduceOnly = MarketType == MarketType.Swap && intent.ReduceOnly ? true : null;

            // PosSide is the same fixed table value for every swap order and null on spot.
            var request = new PlaceOrderRequest
            {
                InstId = instId,
                TdMode = tdMode,
                Side = side,
                OrdType = ordType,
                Sz = sizeStr,
                Px = px,
                ClOrdId = clientOrderId,
                ReduceOnly = reduceOnly,
                PosSide = MarketType == MarketType.Swap ? StringTable.GetString309() : null,
                TgtCcy = tgtCcyOverride,
            };

            Logger.LogInformation(StringTable.GetCachedString432(),
                MarketTypeLabel, instId, side, ordType, sizeStr,
                px ?? StringTable.GetCachedString382(), tdMode,
                reduceOnly?.ToString() ?? StringTable.GetCachedString382());
            // The reply type is AmendOrderResponse, which selects the regular overload of
            // OrderExecutionResultFrom that reads OrdId.
            var response = await PostSigned<PlaceOrderRequest, AmendOrderResponse>(
                StringTable.GetCachedString433(), request, credentials, cancellationToken);

            // The timestamp is the local UTC clock right after the reply arrives, not a time sent
            // by the exchange.
            var serverTime = DateTimeOffset.UtcNow;
            return OrderExecutionResultFrom(response, clientOrderId, serverTime);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.GetCachedString434(),
                MarketTypeLabel);
            return OrderExecutionResult.Failed(StringTable.GetCachedString435() + ex.Message);
        }
    }

    /// <summary>
    /// Исполнение conditional ордера (SL/TP) через algo-эндпоинт
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteConditionalOrderAsync(OrderIntent intent, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            var instId = intent.Instrument.Symbol.Value;
            var side = MapOrderSide(intent.Side);

            // As in the regular path, a null mode stops the order before any size or price work is
            // sent.
            var tdMode = await ResolveAccountModeAsync(credentials, cancellationToken);
            if (tdMode == null)
            {
                return OrderExecutionResult.Failed(StringTable.GetCachedString407());
            }

            // Conditional orders are sized exactly like regular ones, including the swap contract
            // conversion and the below-one-contract rejection, before any spot adjustment.
            var (size, sizeStr) = ComputeOrderSize(intent.Quantity.Value, intent.Instrument);
            if (MarketType == MarketType.Swap && size <= 0m)
            {
                var minimumMessage = BuildBelowMinimumMessage(intent.Quantity.Value, intent.Instrument);
                Logger.LogWarning(StringTable.GetCachedString422(), minimumMessage);
                return OrderExecutionResult.Failed(minimumMessage);
            }

            // The trigger is StopPrice when set, otherwise Price. Validate requires whichever is
            // chosen to be positive.
            var triggerPrice = intent.StopPrice ?? intent.Price.Value;

            // Для спот-покупки размер задаётся суммой в quote-валюте по цене срабатывания
            if (MarketType == MarketType.Spot && intent.Side == OrderSide.Buy)
            {
                // A spot buy replaces sz with a quote amount: size times trigger price, truncated
                // to 2 decimals. For example, size 0.5 at trigger 61234.567 gives 30617.2835, sent
                // as 30617.28.
                var quoteAmount = RoundQuantity(size * triggerPrice, 2);
                sizeStr = FormatDecimal(quoteAmount);
                Logger.LogInformation(StringTable.GetCachedString423(),
                    MarketTypeLabel, size, quoteAmount, triggerPrice);
            }

            var clientAlgoId = GenerateClientOrderId();

            string? tpTriggerPx = null, tpOrdPx = null, slTriggerPx = null, slOrdPx = null;
            // The plain types send the GetString136 table value as the order price. The limit
            // variants send intent.Price, while the trigger comes from triggerPrice. Only the tp
            // pair or the sl pair is filled and the other stays null.
            switch (intent.Type)
            {
                case OrderType.TakeProfit:
                    tpTriggerPx = FormatDecimal(triggerPrice);
                    tpOrdPx = StringTable.GetString136();
                    break;
                case OrderType.TakeProfitLimit:
                    tpTriggerPx = FormatDecimal(triggerPrice);
                    tpOrdPx = FormatDecimal(intent.Price.Value);
                    break;
                case OrderType.StopLoss:
                    slTriggerPx = FormatDecimal(triggerPrice);
                    slOrdPx = StringTable.GetString136();
                    break;
                case OrderType.StopLossLimit:
                    slTriggerPx = FormatDecimal(triggerPrice);
                    slOrdPx = FormatDecimal(intent.Price.Value);
                    break;
            }

            bool? reduceOnly = null;
            // On swap, reduceOnly is forced to true when the intent asks for it or when the
            // intent's Source is Protection. Spot never sends it.
            if (MarketType == MarketType.Swap)
            {
                if (intent.ReduceOnly || (IsAlgoOrderType(intent.Type) && intent.Source == OrderIntentSource.Protection))
                {
                    reduceOnly = true;
                }
            }

            // All four conditional types share one algo order type from the table; the tp and sl
            // fields are what tell them apart.
            var request = new AlgoOrderRequest
            {
                InstId = instId,
                TdMode = tdMode,
                Side = side,
                OrdType = StringTable.GetCachedString408(),
                Sz = sizeStr,
                TpTriggerPx = tpTriggerPx,
                TpOrdPx = tpOrdPx,
                SlTriggerPx = slTriggerPx,
                SlOrdPx = slOrdPx,
                ReduceOnly = reduceOnly,
                PosSide = MarketType == MarketType.Swap ? StringTable.GetString309() : null,
                AlgoClOrdId = clientAlgoId
            };

            Logger.LogInformation(StringTable.GetCachedString424(),
                MarketTypeLabel,
                instId, side, sizeStr,
                tpTriggerPx ?? StringTable.GetCachedString382(),
                tpOrdPx ?? StringTable.GetCachedString382(),
                slTriggerPx ?? StringTable.GetCachedString382(),
                slOrdPx ?? StringTable.GetCachedString382(),
                tdMode,
                reduceOnly?.ToString() ?? StringTable.GetCachedString382());

            // The AlgoPlaceResponse reply selects the algo overload of OrderExecutionResultFrom,
            // which takes the id from AlgoId.
            var response = await PostSigned<AlgoOrderRequest, AlgoPlaceResponse>(
                StringTable.GetCachedString377(), request, credentials, cancellationToken);

            var serverTime = DateTimeOffset.UtcNow;
            return OrderExecutionResultFrom(response, clientAlgoId, serverTime);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.GetCachedString425(),
                MarketTypeLabel);
            return OrderExecutionResult.Failed(StringTable.GetCachedString426() + ex.Message);
        }
    }

    /// <summary>
    /// Проверка параметров ордера.
    /// </summary>
    public (bool isValid, string? error) Validate(OrderIntent intent)
    {
        // Checks run in a fixed order and the first failure is returned: blank symbol,
        // non-positive quantity, unsupported type, then either trigger and limit prices or price
        // and TimeInForce.
        var symbol = intent.Instrument.Symbol;
        if (string.IsNullOrWhiteSpace(symbol.Value))
        {
            return (false, StringTable.GetString259());
        }

        if (intent.Quantity.Value <= 0m)
        {
            return (false, StringTable.GetString260());
        }

        if (!IsSupportedType(intent.Type))
        {
            return (false, $"{StringTable.GetString261()}{intent.Type}{StringTable.GetString262()}");
        }

        if (IsAlgoOrderType(intent.Type))
        {
            // Uses the same StopPrice-then-Price fallback as ExecuteConditionalOrderAsync, so the
            // value checked here is the one later sent as the trigger.
            var triggerPrice = intent.StopPrice ?? intent.Price.Value;
            if (triggerPrice <= 0m)
                return (false, StringTable.GetString263());

            // Only the limit variants send intent.Price as the order price, so only they need it
            // positive in addition to the trigger.
            if (intent.Type is OrderType.StopLossLimit or OrderType.TakeProfitLimit)
            {
                if (intent.Price.Value <= 0m)
                    return (false, StringTable.GetString264());
            }
        }
        else
        {
            // Market is the only regular type exempt from the price check. Limit and PostOnlyLimit
            // need a positive price.
            if (intent.Type != OrderType.Market && intent.Price.Value <= 0m)
                return (false, StringTable.GetString265());

            // TimeInForce is checked only for regular orders; conditional orders never look at it.
            if (!IsSupportedTif(intent.TimeInForce))
            {
                return (false, $"{StringTable.GetString266()}{intent.TimeInForce}{StringTable.GetString262()}");
            }
        }

        return (true, null);
    }

    /// <summary>
    /// Отмена ордера по идентификатору
    /// </summary>
    public async Task<OrderCancelResult> Cancel(string symbol, long? orderId, string? clientOrderId, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.GetCachedString390(),
            MarketTypeLabel,
            symbol, orderId?.ToString() ?? StringTable.GetCachedString382(), clientOrderId ?? StringTable.GetCachedString382());

        // Argument checks come before the credential lookup, so bad calls fail without touching
        // storage.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderCancelResult.Failed(StringTable.GetString259());
        }

        // At least one identifier is required. A numeric id alone, a client id alone, or both are
        // accepted.
        if (!orderId.HasValue && string.IsNullOrEmpty(clientOrderId))
        {
            return OrderCancelResult.Failed(StringTable.GetCachedString391());
        }

        var credentials = await _credentialStorage.Get(StringTable.GetString2());
        if (credentials == null || !credentials.IsValid)
        {
            var error = StringTable.GetCachedString392();
            Logger.LogWarning(StringTable.GetCachedString393(),
                MarketTypeLabel,
                error);
            return OrderCancelResult.Failed(error);
        }

        // Сначала пытаемся отменить как conditional (algo) ордер
        if (orderId.HasValue)
        {
            // Whenever a numeric id is present, the algo cancel is tried first and returned on
            // success. Any failure, including the exchange rejecting an id that is not an algo id,
            // falls through to the regular cancel. A cancel with only a client id skips the algo
            // step.
            var algoResult = await CancelAlgoOrderAsync(symbol, orderId.Value, credentials, cancellationToken);
            if (algoResult.Success)
                return algoResult;

            // Если algo-ордер не отменён, пробуем как обычный
            Logger.LogDebug(StringTable.GetCachedString394(), MarketTypeLabel, algoResult.ErrorCode);
        }

        // Both identifiers are passed on, so the regular cancel can use the numeric id, the client
        // id, or both.
        return await TryCancelRegularOrder(symbol, orderId, clientOrderId, credentials, cancellationToken);
    }

    /// <summary>
    /// Отмена conditional (algo) ордера по algoId
    /// </summary>
    internal async Task<OrderCancelResult> CancelAlgoOrderAsync(string symbol, long orderId, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // The algo cancel body is a list holding one key: the numeric id as an
            // invariant-culture string and the symbol.
            var request = new List<AlgoOrderKey>
            {
                new AlgoOrderKey
                {
                    AlgoId = orderId.ToString(CultureInfo.InvariantCulture),
                    InstId = symbol
                }
            };

            var response = await PostSigned<List<AlgoOrderKey>, AlgoCancelResponse>(
                StringTable.GetCachedString395(), request, credentials, cancellationToken);

            var serverTime = DateTimeOffset.UtcNow;
            var first = response.Data?.FirstOrDefault();

            // A top-level failure takes its message from the first entry's SMsg, then the response
            // Msg, then a fixed text. The code is parsed from the first SCode, then the response
            // Code; if parsing fails, errorCodeInt stays 0.
            if (response.Code != StringTable.GetString19())
            {
                var baseMessage = first?.SMsg ?? response.Msg ?? StringTable.GetCachedString396();
                int errorCodeInt;
                int.TryParse(first?.SCode ?? response.Code ?? StringTable.GetString19(), out errorCodeInt);
                return OrderCancelResult.Failed(baseMessage, errorCodeInt, serverTime);
            }

            // A success code at the top with a failed first entry is still a failure. A success
            // code with no entries at all counts as success.
            if (first != null && first.SCode != StringTable.GetString19())
            {
                // ?? binds looser than +, so the fixed prefix plus SCode is used only when SMsg is
                // null. For example, SMsg null and SCode "51000" gives the prefix followed by
                // 51000.
                var baseMessage = first.SMsg ?? StringTable.GetCachedString397() + first.SCode;
                int errorCodeInt;
                int.TryParse(first.SCode, out errorCodeInt);
                return OrderCancelResult.Failed(baseMessage, errorCodeInt, serverTime);
            }

            Logger.LogInformation(StringTable.GetCachedString398(),
                MarketTypeLabel,
                orderId);
            // The id returned is the caller's orderId, and the client id is empty, because this
            // path never sends or reads one.
            return OrderCancelResult.Succeeded(orderId, string.Empty, serverTime);
        }
        catch (Exception ex)
        {
            // Exceptions are logged only at debug level and returned as a failure. Cancel then
            // falls back to the regular cancel.
            Logger.LogDebug(ex, StringTable.GetCachedString399(),
                MarketTypeLabel,
                orderId);
            return OrderCancelResult.Failed(string.Concat(StringTable.GetCachedString400(), ex.Message));
        }
    }

    /// <summary>
    /// Попытка отменить обычный ордер по ordId или clOrdId
    /// </summary>
    private async Task<OrderCancelResult> TryCancelRegularOrder(string symbol, long? orderId, string? clientOrderId, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // The numeric id and the client id are both sent when present. An empty client id is
            // turned into null.
            var request = new CancelOrderRequest
            {
                InstId = symbol,
                OrdId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClOrdId = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null
            };

            var response = await PostSigned<CancelOrderRequest, CancelOrderResponse>(
                StringTable.GetCachedString401(), request, credentials, cancellationToken);

            var serverTime = DateTimeOffset.UtcNow;
            return OrderCancelResultFrom(response, clientOrderId, serverTime);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.GetCachedString402(),
                MarketTypeLabel);
            return OrderCancelResult.Failed(string.Concat(StringTable.GetCachedString403(), ex.Message));
        }
    }

    /// <summary>
    /// Модификация активного ордера через OKX:
    /// - Conditional (SL/TP-algo): изменение algo-ордера; если новая цена требует другой стороны —
    ///   отмена и повторное выставление.
    /// - Regular (LIMIT): изменение обычного ордера.
    /// </summary>
    public async Task<OrderModifyResult> Modify(string symbol, long? orderId, string? clientOrderId,
        decimal newPrice, decimal quantity, OrderSide side, ActiveOrderKind kind = ActiveOrderKind.RegularLimit,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.GetCachedString437(),
            MarketTypeLabel, symbol, orderId?.ToString() ?? StringTable.GetCachedString382(), clientOrderId ?? StringTable.GetCachedString382(), newPrice, quantity, side, kind);

        // Only RegularLimit and Conditional kinds can be modified. The checks that follow run
        // before the credential lookup, and the positive-quantity rule applies only to conditional
        // orders.
        if (kind is not (ActiveOrderKind.RegularLimit or ActiveOrderKind.Conditional))
        {
            return OrderModifyResult.Failed($"{StringTable.GetCachedString438()}{kind}");
        }
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return OrderModifyResult.Failed(StringTable.GetString259());
        }
        if (!orderId.HasValue && string.IsNullOrEmpty(clientOrderId))
        {
            return OrderModifyResult.Failed(StringTable.GetCachedString391());
        }
        if (newPrice <= 0m)
        {
            return OrderModifyResult.Failed(StringTable.GetCachedString439());
        }
        if (kind == ActiveOrderKind.Conditional && quantity <= 0m)
        {
            return OrderModifyResult.Failed(StringTable.GetCachedString440());
        }

        var credentials = await _credentialStorage.Get(StringTable.GetString2());
        if (credentials == null || !credentials.IsValid)
        {
            var error = StringTable.GetCachedString392();
            Logger.LogWarning(StringTable.GetCachedString393(),
                MarketTypeLabel, error);
            return OrderModifyResult.Failed(error);
        }

        if (kind == ActiveOrderKind.Conditional)
        {
            // Conditional orders are amended by algo id, so a client id alone is not enough here.
            if (!orderId.HasValue)
            {
                return OrderModifyResult.Failed(StringTable.GetCachedString441());
            }

            // Если новая цена требует другой стороны, algo-ордер пересоздаётся
            var currentSide = ToSideCode(side);
            // With no order book prices the hint is null and the order is amended in place.
            // Example: a Sell (code 2) with bid 100 and ask 102 gives mid 101; a new price of 105
            // gives hint 1, which differs from 2, so the order is cancelled and placed again.
            var desiredSide = GetDesiredSideHint(symbol, newPrice);
            if (desiredSide.HasValue && desiredSide.Value != currentSide)
            {
                Logger.LogInformation(StringTable.GetCachedString442(),
                    MarketTypeLabel, currentSide, desiredSide.Value);
                return await ReplaceConditionalOrderAsync(symbol, orderId.Value, newPrice, quantity, side,
                    credentials, cancellationToken);
            }

            return await AmendConditionalOrderAsync(symbol, orderId.Value, newPrice, quantity, side,
                credentials, cancellationToken);
        }

        // Only regular limit orders reach this try. Conditional orders have already returned
        // through the amend or replace helpers.
        try
        {
            // Пересчёт quantity → contracts для SWAP-инструментов
            var effectiveQuantity = quantity;
            if (MarketType == MarketType.Swap)
            {
                var contractSize = GetContractSize(symbol);
                // Contract size comes from the instrument service cache, not from an Instrument
                // object. A size of zero or below, or exactly 1, leaves the quantity unchanged.
                // The quotient is formatted directly; for example, 0.3 with size 0.01 gives 30.
                if (contractSize > 0m && contractSize != 1m)
                {
                    effectiveQuantity = quantity / contractSize;
                }
            }

            var request = new AmendRequest
            {
                InstId = symbol,
                OrdId = orderId?.ToString(CultureInfo.InvariantCulture),
                ClOrdId = !string.IsNullOrEmpty(clientOrderId) ? clientOrderId : null,
                NewPx = FormatDecimal(newPrice),
                NewSz = FormatDecimal(effectiveQuantity),
            };

            // The amend reply is parsed as PlaceOrderResponse by ModifyOrderFrom. The caller's
            // client id is the fallback when the reply has none.
            var response = await PostSigned<AmendRequest, PlaceOrderResponse>(
                StringTable.GetCachedString443(), request, credentials, cancellationToken);
            var serverTime = DateTimeOffset.UtcNow;
            return ModifyOrderFrom(response, clientOrderId, serverTime);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.GetCachedString444(),
                MarketTypeLabel);
            return OrderModifyResult.Failed(string.Concat(StringTable.GetCachedString445(), ex.Message));
        }
    }

    /// <summary>
    /// Изменение цены срабатывания и размера conditional (algo) ордера
    /// </summary>
    private async Task<OrderModifyResult> AmendConditionalOrderAsync(
        string symbol, long orderId, decimal newTriggerPrice, decimal quantity, OrderSide side,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            string? newSize = null;
            // A spot buy resizes to quantity times the new trigger, truncated to 2 decimals; 0.2
            // at 50000.5 gives 10000.1. Swap converts coins to contracts. A spot sell leaves NewSz
            // null.
            if (MarketType == MarketType.Spot && side == OrderSide.Buy)
            {
                // Спот-покупка: размер в quote-валюте по новой цене срабатывания
                newSize = FormatDecimal(RoundQuantity(quantity * newTriggerPrice, 2));
                Logger.LogInformation(StringTable.GetCachedString380(),
                    MarketTypeLabel, quantity, newTriggerPrice, newSize);
            }
            else if (MarketType == MarketType.Swap)
            {
                var contractSize = GetContractSize(symbol);
                newSize = FormatDecimal(contractSize > 0m && contractSize != 1m ? quantity / contractSize : quantity);
            }

            var request = new AlgoAmendRequest
            {
                InstId = symbol,
                AlgoId = orderId.ToString(CultureInfo.InvariantCulture),
                NewSlTriggerPx = FormatDecimal(newTriggerPrice),
                NewSz = newSize
            };

            Logger.LogInformation(StringTable.GetCachedString381(),
                MarketTypeLabel, orderId, newTriggerPrice, newSize ?? StringTable.GetCachedString382());

            var response = await PostSigned<AlgoAmendRequest, AlgoAmendResponse>(
                StringTable.GetCachedString383(), request, credentials, cancellationToken);

            var serverTime = DateTimeOffset.UtcNow;
            var first = response.Data?.FirstOrDefault();

            // The top-level failure path matches the other parsers, except that an empty SMsg, not
            // just a null one, falls through to the response Msg.
            if (response.Code != StringTable.GetString19())
            {
                var firstMessage = first?.SMsg;
                var baseMessage = string.IsNullOrEmpty(firstMessage)
                    ? response.Msg ?? StringTable.GetCachedString384()
                    : firstMessage;
                int errorCodeInt;
                int.TryParse(first?.SCode ?? response.Code ?? StringTable.GetString19(), out errorCodeInt);
                Logger.LogWarning(StringTable.GetCachedString385(),
                    MarketTypeLabel,
                    response.Code, response.Msg, first?.SCode, first?.SMsg);
                return OrderModifyResult.Failed(baseMessage, errorCodeInt, serverTime);
            }

            // A failed first entry under a success code is reported with its own SCode. A reply
            // with no entries counts as success.
            if (first != null && first.SCode != StringTable.GetString19())
            {
                var baseMessage = first.SMsg ?? string.Concat(StringTable.GetCachedString386(), first.SCode);
                int errorCodeInt;
                int.TryParse(first.SCode, out errorCodeInt);
                return OrderModifyResult.Failed(baseMessage, errorCodeInt, serverTime);
            }

            Logger.LogInformation(StringTable.GetCachedString387(),
                MarketTypeLabel,
                orderId);
            // The algo id is unchanged by an amend, so the caller's orderId is returned with the
            // reply's AlgoClOrdId, or an empty string.
            return OrderModifyResult.Succeeded(orderId, first?.AlgoClOrdId ?? string.Empty, serverTime);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.GetCachedString388(),
                MarketTypeLabel);
            return OrderModifyResult.Failed(string.Concat(StringTable.GetCachedString389(), ex.Message));
        }
    }

    /// <summary>
    /// Пересоздание conditional (algo) ордера: отмена текущего и выставление нового стоп-ордера
    /// с новой ценой срабатывания.
    /// </summary>
    private async Task<OrderModifyResult> ReplaceConditionalOrderAsync(
        string symbol, long orderId, decimal newTriggerPrice, decimal quantity, OrderSide side,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // The replace is two separate requests. If the cancel fails, nothing new is placed and
            // the cancel's error code is passed through with no server time.
            var cancelResult = await CancelAlgoOrderAsync(symbol, orderId, credentials, cancellationToken);
            if (!cancelResult.Success)
            {
                var cancelMessage = string.Concat(StringTable.GetCachedString404(), cancelResult.ErrorMessage ?? StringTable.GetCachedString382());
                Logger.LogWarning(StringTable.GetCachedString405(), MarketTypeLabel, cancelMessage);
                return OrderModifyResult.Failed(cancelMessage, cancelResult.ErrorCode);
            }

            Logger.LogInformation(StringTable.GetCachedString406(), MarketTypeLabel, newTriggerPrice);

            // The mode is resolved only after the cancel has gone through. A null mode here
            // returns a failure with the old order already cancelled and no new one posted.
            var tdMode = await ResolveAccountModeAsync(credentials, cancellationToken);
            if (tdMode == null)
            {
                return OrderModifyResult.Failed(StringTable.GetCachedString407());
            }

            string sizeStr;
            // Sizing follows AmendConditionalOrderAsync, except that spot sells send the quantity
            // as is instead of leaving sz empty.
            if (MarketType == MarketType.Spot && side == OrderSide.Buy)
            {
                sizeStr = FormatDecimal(RoundQuantity(quantity * newTriggerPrice, 2));
            }
            else if (MarketType == MarketType.Swap)
            {
                var contractSize = GetContractSize(symbol);
                sizeStr = FormatDecimal(contractSize > 0m && contractSize != 1m ? quantity / contractSize : quantity);
            }
            else
            {
                sizeStr = FormatDecimal(quantity);
            }

            var clientAlgoId = GenerateClientOrderId();
            // The new order keeps the caller's side and is always sent as a stop-loss, using the
            // same order-price table value as a plain StopLoss and no reduceOnly flag.
            var request = new AlgoOrderRequest
            {
                InstId = symbol,
                TdMode = tdMode,
                Side = MapOrderSide(side),
                OrdType = StringTable.GetCachedString408(),
                Sz = sizeStr,
                SlTriggerPx = FormatDecimal(newTriggerPrice),
                SlOrdPx = StringTable.GetString136(),
                ReduceOnly = null,
                PosSide = MarketType == MarketType.Swap ? StringTable.GetString309() : null,
                AlgoClOrdId = clientAlgoId
            };

            var response = await PostSigned<AlgoOrderRequest, AlgoPlaceResponse>(
                StringTable.GetCachedString377(), request, credentials, cancellationToken);

            var serverTime = DateTimeOffset.UtcNow;
            var first = response.Data?.FirstOrDefault();

            // Failure messages are wrapped between two fixed table strings, so the caller can tell
            // a failed placement after a successful cancel apart from other errors.
            if (response.Code != StringTable.GetString19())
            {
                var firstMessage = first?.SMsg;
                var baseMessage = string.IsNullOrEmpty(firstMessage)
                    ? response.Msg ?? StringTable.GetCachedString409()
                    : firstMessage;
                int errorCodeInt;
                int.TryParse(first?.SCode ?? response.Code ?? StringTable.GetString19(), out errorCodeInt);
                Logger.LogWarning(StringTable.GetCachedString410(),
                    MarketTypeLabel, response.Code, baseMessage);
                return OrderModifyResult.Failed(
                    string.Concat(StringTable.GetCachedString411(), baseMessage, StringTable.GetCachedString412()),
                    errorCodeInt, serverTime);
            }

            // Unlike the amend and algo-cancel parsers, a missing first entry is a failure here,
            // because the new algo id is read from it.
            if (first == null || first.SCode != StringTable.GetString19())
            {
                // With first null, concatenating the prefix with a null SCode yields just the
                // prefix. int.TryParse on null returns false, so the code is 0.
                var baseMessage = first?.SMsg ?? string.Concat(StringTable.GetCachedString413(), first?.SCode);
                int errorCodeInt;
                int.TryParse(first?.SCode, out errorCodeInt);
                return OrderModifyResult.Failed(
                    string.Concat(StringTable.GetCachedString414(), baseMessage, StringTable.GetCachedString412()),
                    errorCodeInt, serverTime);
            }

            // The new algo id replaces the old one for the caller. It is 0 if AlgoId is missing or
            // not a valid long.
            var newOrderId = ParseOrderId(first.AlgoId);
            var returnedClOrdId = first.AlgoClOrdId ?? clientAlgoId;
            Logger.LogInformation(StringTable.GetCachedString415(), MarketTypeLabel, newOrderId);
            return OrderModifyResult.Succeeded(newOrderId, returnedClOrdId, serverTime);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.GetCachedString416(),
                MarketTypeLabel);
            return OrderModifyResult.Failed(string.Concat(StringTable.GetCachedString417(), ex.Message, StringTable.GetCachedString418()));
        }
    }

    /// <summary>
    /// Код стороны ордера: 2 — продажа, 1 — покупка.
    /// </summary>
    private static int ToSideCode(OrderSide side) =>
        side != OrderSide.Sell ? 1 : 2;

    /// <summary>
    /// Код стороны, ожидаемой для новой цены относительно середины стакана:
    /// 1 — цена выше mid, 2 — не выше. Без цен в стакане — null.
    /// </summary>
    private int? GetDesiredSideHint(string symbol, decimal newPrice)
    {
        // The mid price is the average of bid and ask when both exist, otherwise whichever side is
        // present. Bid 100 and ask 102 give 101; an ask of 102 alone gives 102. A price equal to
        // mid yields 2.
        var (bestBid, bestAsk) = _orderBookStateProvider.GetBestPrices(symbol);
        var mid = bestBid.HasValue && bestAsk.HasValue
            ? (bestBid.Value + bestAsk.Value) / 2m
            : bestBid ?? bestAsk;
        if (mid == null) return null;
        return newPrice > mid.Value ? 1 : 2;
    }

    /// <summary>
    /// Разбор ответа на выставление обычного ордера.
    /// </summary>
    private OrderExecutionResult OrderExecutionResultFrom(
        AmendOrderResponse response, string clientOrderId, DateTimeOffset serverTime)
    {
        // Failures come in three tiers: a bad top-level code, no entries, or a bad entry code.
        // Success returns the parsed OrdId with a fixed status string and a zero decimal.
        var first = response.Data?.FirstOrDefault();

        if (response.Code != StringTable.GetString19())
        {
            var firstMessage = first?.SMsg;
            var baseMessage = string.IsNullOrEmpty(firstMessage)
                ? response.Msg ?? StringTable.GetString267()
                : firstMessage;
            // The error code prefers the entry's SCode, then the response Code, then the
            // GetString19 value. A value that does not parse leaves the int at 0.
            var errorCode = first?.SCode ?? response.Code ?? StringTable.GetString19();
            Logger.LogWarning(StringTable.GetString268(),
                MarketTypeLabel, response.Code, response.Msg, first?.SCode, first?.SMsg);
            int errorCodeInt;
            int.TryParse(errorCode, out errorCodeInt);
            return OrderExecutionResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        // A success code with an empty Data list is still a failure here, because there is no
        // order id to return.
        if (first == null)
        {
            return OrderExecutionResult.Failed(StringTable.GetString269(), null, serverTime);
        }

        if (first.SCode != StringTable.GetString19())
        {
            // ?? binds looser than +, so the prefix and SCode are used only when SMsg is null.
            var baseMessage = first.SMsg ?? StringTable.GetString270() + first.SCode;
            Logger.LogWarning(StringTable.GetString271(),
                MarketTypeLabel, first.SCode, baseMessage);
            int errorCodeInt;
            int.TryParse(first.SCode, out errorCodeInt);
            return OrderExecutionResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        // ParseOrderId returns 0 if OrdId is empty or not a valid long, so a successful result can
        // carry id 0.
        var orderId = ParseOrderId(first.OrdId);
        // The client id comes from the reply first, then from the GUID generated for the request.
        var returnedClOrdId = first.ClOrdId ?? clientOrderId;

        Logger.LogInformation(StringTable.GetString272(),
            MarketTypeLabel, first.OrdId, returnedClOrdId);

        return OrderExecutionResult.Succeeded(orderId, returnedClOrdId,
            StringTable.GetString273(), 0m, serverTime);
    }

    /// <summary>
    /// Разбор ответа на отмену обычного ордера.
    /// </summary>
    private OrderCancelResult OrderCancelResultFrom(
        CancelOrderResponse response, string? clientOrderId, DateTimeOffset serverTime)
    {
        // Same three-tier parsing as placement. A reply with no entries fails with the same table
        // message used for placement and amend.
        var first = response.Data?.FirstOrDefault();

        if (response.Code != StringTable.GetString19())
        {
            var firstMessage = first?.SMsg;
            var baseMessage = string.IsNullOrEmpty(firstMessage)
                ? response.Msg ?? StringTable.GetString274()
                : firstMessage;
            var errorCode = first?.SCode ?? response.Code ?? StringTable.GetString19();
            Logger.LogWarning(StringTable.GetString275(),
                MarketTypeLabel, response.Code, response.Msg, first?.SCode, first?.SMsg);
            int errorCodeInt;
            int.TryParse(errorCode, out errorCodeInt);
            return OrderCancelResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        if (first == null)
        {
            return OrderCancelResult.Failed(StringTable.GetString269(), null, serverTime);
        }

        if (first.SCode != StringTable.GetString19())
        {
            var baseMessage = first.SMsg ?? StringTable.GetString276() + first.SCode;
            Logger.LogWarning(StringTable.GetString277(),
                MarketTypeLabel, first.SCode, baseMessage);
            int errorCodeInt;
            int.TryParse(first.SCode, out errorCodeInt);
            return OrderCancelResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        var orderId = ParseOrderId(first.OrdId);
        // The caller may have cancelled by numeric id only, so the fallback chain ends in an empty
        // string instead of null.
        var returnedClOrdId = first.ClOrdId ?? clientOrderId ?? string.Empty;

        Logger.LogInformation(StringTable.GetString278(),
            MarketTypeLabel, first.OrdId, returnedClOrdId);

        return OrderCancelResult.Succeeded(orderId, returnedClOrdId, serverTime);
    }

    /// <summary>
    /// Парсинг ответа amend ордера.
    /// </summary>
    private OrderModifyResult ModifyOrderFrom(
        PlaceOrderResponse response, string? clientOrderId, DateTimeOffset serverTime)
    {
        // Parses regular amend replies using the same three-tier rules. The id returned is the
        // OrdId in the reply, not the caller's id.
        var first = response.Data?.FirstOrDefault();

        if (response.Code != StringTable.GetString19())
        {
            var firstMessage = first?.SMsg;
            var baseMessage = string.IsNullOrEmpty(firstMessage)
                ? response.Msg ?? StringTable.GetString279()
                : firstMessage;
            var errorCode = first?.SCode ?? response.Code ?? StringTable.GetString19();
            Logger.LogWarning(StringTable.GetString280(),
                MarketTypeLabel,
                response.Code, response.Msg, first?.SCode, first?.SMsg);
            int errorCodeInt;
            int.TryParse(errorCode, out errorCodeInt);
            return OrderModifyResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        if (first == null)
        {
            return OrderModifyResult.Failed(StringTable.GetString269(), null, serverTime);
        }

        if (first.SCode != StringTable.GetString19())
        {
            var baseMessage = first.SMsg ?? StringTable.GetString281() + first.SCode;
            Logger.LogWarning(StringTable.GetString282(),
                MarketTypeLabel, first.SCode, baseMessage);
            int errorCodeInt;
            int.TryParse(first.SCode, out errorCodeInt);
            return OrderModifyResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        var orderId = ParseOrderId(first.OrdId);
        // The client id fallback is the reply's ClOrdId, then the caller's, then an empty string.
        var returnedClOrdId = first.ClOrdId ?? clientOrderId ?? string.Empty;

        Logger.LogInformation(StringTable.GetString283(),
            MarketTypeLabel, first.OrdId, returnedClOrdId);

        return OrderModifyResult.Succeeded(orderId, returnedClOrdId, serverTime);
    }

    /// <summary>
    /// Парсинг ответа conditional ордера.
    /// </summary>
    private OrderExecutionResult OrderExecutionResultFrom(
        AlgoPlaceResponse response, string clientAlgoId, DateTimeOffset serverTime)
    {
        // Parses algo placement replies. A missing entry uses its own message, distinct from the
        // regular parser's.
        var first = response.Data?.FirstOrDefault();

        if (response.Code != StringTable.GetString19())
        {
            var firstMessage = first?.SMsg;
            var baseMessage = string.IsNullOrEmpty(firstMessage)
                ? response.Msg ?? StringTable.GetString284()
                : firstMessage;
            var errorCode = first?.SCode ?? response.Code ?? StringTable.GetString19();
            Logger.LogWarning(StringTable.GetString285(),
                MarketTypeLabel, response.Code, response.Msg, first?.SCode, first?.SMsg);
            int errorCodeInt;
            int.TryParse(errorCode, out errorCodeInt);
            return OrderExecutionResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        if (first == null)
        {
            return OrderExecutionResult.Failed(StringTable.GetString286(), null, serverTime);
        }

        if (first.SCode != StringTable.GetString19())
        {
            var baseMessage = first.SMsg ?? StringTable.GetString287() + first.SCode;
            Logger.LogWarning(StringTable.GetString288(),
                MarketTypeLabel, first.SCode, baseMessage);
            int errorCodeInt;
            int.TryParse(first.SCode, out errorCodeInt);
            return OrderExecutionResult.Failed(baseMessage, errorCodeInt, serverTime);
        }

        // Для conditional ордеров используем AlgoId вместо OrdId
        var orderId = ParseOrderId(first.AlgoId);
        // The client id comes from the reply's AlgoClOrdId first, then the GUID this service
        // generated.
        var returnedClOrdId = first.AlgoClOrdId ?? clientAlgoId;

        Logger.LogInformation(StringTable.GetString289(),
            MarketTypeLabel, first.AlgoId, returnedClOrdId);

        return OrderExecutionResult.Succeeded(orderId, returnedClOrdId,
            StringTable.GetString273(), 0m, serverTime);
    }

    /// <summary>
    /// These four types decide routing in Execute, the validation branch in Validate, and the
    /// Protection reduce-only rule.
    /// </summary>
    internal static bool IsAlgoOrderType(OrderType type)
    {
        return type == OrderType.StopLoss
            || type == OrderType.StopLossLimit
            || type == OrderType.TakeProfit
            || type == OrderType.TakeProfitLimit;
    }

    /// <summary>
    /// Limit, Market and PostOnlyLimit plus the four algo types. Any other OrderType fails
    /// validation before a request is built.
    /// </summary>
    private static bool IsSupportedType(OrderType type)
    {
        return type == OrderType.Limit
            || type == OrderType.Market
            || type == OrderType.PostOnlyLimit
            || IsAlgoOrderType(type);
    }

    /// <summary>
    /// This whitelist applies only to regular orders, because Validate skips it for algo types.
    /// </summary>
    private static bool IsSupportedTif(TimeInForce timeInForce)
    {
        return timeInForce == TimeInForce.GoodTillCancel
            || timeInForce == TimeInForce.ImmediateOrCancel
            || timeInForce == TimeInForce.FillOrKill
            || timeInForce == TimeInForce.PostOnlyOrCancel;
    }

    /// <summary>
    /// Any side other than Buy or Sell throws. Every caller runs inside a try, where the exception
    /// becomes a Failed result.
    /// </summary>
    private static string MapOrderSide(OrderSide side) => side switch
    {
        OrderSide.Buy => StringTable.GetString125(),
        OrderSide.Sell => StringTable.GetString126(),
        _ => throw new ArgumentException($"{StringTable.GetString290()}{side}")
    };

    /// <summary>
    /// PostOnlyLimit and a Limit with PostOnlyOrCancel map to the same table value. IOC and FOK map
    /// to their own values, and GoodTillCancel and anything else fall to the default.
    /// </summary>
    private static string ResolveOrderType(OrderType type, TimeInForce tif)
    {
        if (type == OrderType.Market) return StringTable.GetString128();
        if (type == OrderType.PostOnlyLimit) return StringTable.GetString129();

        return tif switch
        {
            TimeInForce.ImmediateOrCancel => StringTable.GetString130(),
            TimeInForce.FillOrKill => StringTable.GetString131(),
            TimeInForce.PostOnlyOrCancel => StringTable.GetString129(),
            _ => StringTable.GetString127()
        };
    }

    /// <summary>
    /// The GUID's string format comes from a table entry; each call produces a new id.
    /// </summary>
    private static string GenerateClientOrderId() =>
        Guid.NewGuid().ToString(StringTable.GetString249());

    /// <summary>
    /// Округляет quantity вниз (truncate) до заданной точности.
    /// </summary>
    private static decimal RoundQuantity(decimal quantity, int precision)
    {
        // Truncates toward zero instead of rounding, so the result is never larger in magnitude
        // than the input. A precision of zero or below keeps only the integer part. For example,
        // 1.23456 with precision 3 gives factor 1000, then 1234.56, then 1234, then 1.234.
        if (precision <= 0)
            return Math.Truncate(quantity);

        // Math.Pow works in double, and the result is cast to decimal before the multiply so the
        // truncation itself is done in decimal.
        var factor = (decimal)Math.Pow(10, precision);
        return Math.Truncate(quantity * factor) / factor;
    }

    /// <summary>
    /// Рассчитывает sz (в контрактах/базовых единицах) с учётом contract size инструмента.
    /// Округляем вниз, чтобы не передать больше чем запрошено.
    /// </summary>
    private (decimal size, string sizeStr) ComputeOrderSize(decimal quantity, Instrument instrument)
    {
        // Spot, or swap with a contract size of exactly 1, only truncates the quantity. Otherwise
        // the quantity is divided by the instrument's ContractSize and then truncated. For
        // example, 0.537 with ctVal 0.01 and precision 0 gives 53.7, then 53 contracts.
        if (MarketType != MarketType.Swap || instrument.ContractSize == 1m)
        {
            var raw = RoundQuantity(quantity, instrument.QuantityPrecision);
            return (raw, FormatDecimal(raw));
        }

        // contracts = quantity / ctVal
        var contracts = quantity / instrument.ContractSize;
        var rounded = RoundQuantity(contracts, instrument.QuantityPrecision);
        Logger.LogDebug(StringTable.GetString291(),
            MarketTypeLabel, instrument.Symbol.Value, quantity, instrument.BaseAsset, instrument.ContractSize, contracts, instrument.QuantityPrecision, rounded);
        return (rounded, FormatDecimal(rounded));
    }

    /// <summary>
    /// Сообщение о том, что количество меньше одного контракта.
    /// </summary>
    private static string BuildBelowMinimumMessage(decimal quantity, Instrument instrument) =>
        $"{StringTable.GetString292()}{quantity}{StringTable.GetString293()}{instrument.BaseAsset}{StringTable.GetString294()}{StringTable.GetString295()}{instrument.ContractSize}{StringTable.GetString293()}{instrument.BaseAsset}{StringTable.GetString296()}";

    /// <summary>
    /// InvariantCulture makes the decimal separator a dot whatever the thread culture, so the
    /// numbers sent in requests do not depend on machine settings.
    /// </summary>
    private static string FormatDecimal(decimal value) =>
        value.ToString(StringTable.GetString248(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty, non-numeric or out-of-range ids all become 0, so callers get 0 rather than an
    /// exception when the exchange returns no usable id.
    /// </summary>
    private static long ParseOrderId(string? ordId)
    {
        if (string.IsNullOrEmpty(ordId)) return 0;
        return long.TryParse(ordId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
    }
}
