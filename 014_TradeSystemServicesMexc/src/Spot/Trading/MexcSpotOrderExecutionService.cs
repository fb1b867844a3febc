/*
 * Places and cancels spot orders through the signed POST and DELETE helpers inherited from the
 * base class, and refuses every modification. Execute validates an intent, loads and checks
 * credentials, builds a query-style body, posts it and converts the reply's string order id to a
 * long through MexcIdConverter, recording the pair in a static, process-wide registry. Cancel
 * needs that registry to turn a caller's long id back into the exchange's string id, so an id
 * never registered in this process can be cancelled only by client order id. Failures are returned
 * as failed results rather than thrown, and HTTP errors are first mapped to localized messages.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Spot.Trading.Dto;

namespace TradeSystem.Services.Mexc.Spot.Trading;

/// <summary>
/// Спотовый исполнитель заявок MEXC.
/// POST — размещение заявки, DELETE — отмена.
/// </summary>
public sealed class MexcSpotOrderExecutionService : BaseMexcSpotSignedHttpService, IOrderExecutionService
{
    // ── Реестр orderId (long → строка) ────────────────────────────────────────
    //
    // Чтобы иметь возможность отменить ордер по long-id, нужно обратное
    // преобразование в строковый orderId MEXC. Реестр заполняется при создании ордера.
    private static readonly ConcurrentDictionary<long, string> OrderIdRegistry = new();

    /// <summary>Регистрирует строковый orderId, полученный от MEXC.</summary>
    public static void RegisterOrderId(string mexcOrderId)
    {
        // Empty ids return early, so the registry never holds a blank value.
        if (string.IsNullOrEmpty(mexcOrderId)) return;
        // This is the same conversion Execute uses for the id it reports, so the long id a caller
        // receives matches the registry key.
        long longId = MexcIdConverter.ParseOrderId(mexcOrderId);
        // TryAdd keeps the first string stored under a key, so registering the same id twice
        // leaves the entry unchanged. Nothing in this class removes entries, so the registry only
        // grows while the process runs.
        OrderIdRegistry.TryAdd(longId, mexcOrderId);
    }

    // ── Вспомогательный метод ────────────────────────────────────────────────

    /// <summary>Возвращает строковый orderId по long-id, или null если не найден.</summary>
    public static string? ResolveOrderId(long longId)
        => OrderIdRegistry.TryGetValue(longId, out var s) ? s : null;

    // ── IOrderExecutionService ───────────────────────────────────────────────

    private readonly ICredentialStorage _credentialStorage;

    public string ExchangeId  => MexcConstants.ExchangeId;
    public Core.Common.MarketType MarketType => Core.Common.MarketType.Spot;
    protected override string MarketTypeLabel => "Спот";

    /// <summary>
    /// The HttpClient, logger and time synchronizer go to the base class for its signed requests.
    /// Credential storage is kept here and is read on every call rather than cached.
    /// </summary>
    public MexcSpotOrderExecutionService(
        HttpClient                  httpClient,
        ICredentialStorage          credentialStorage,
        ILogger<MexcSpotOrderExecutionService> logger,
        IServerTimeSynchronizer     timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    public async Task<OrderExecutionResult> Execute(
        Core.Trading.OrderIntent intent,
        CancellationToken cancellationToken = default)
    {
        // Validation failures and exceptions, including cancellation, all end as an
        // OrderExecutionResult, so callers of Execute do not receive exceptions.
        try
        {
            // 1. Валидация интента
            var (isValid, validationError) = Validate(intent);
            // Invalid intents return before credentials are fetched, so they cost no storage read
            // or network call.
            if (!isValid)
                return OrderExecutionResult.Failed(validationError!,
                    responseTimestamp: DateTimeOffset.UtcNow);

            // 2. Получение учётных данных
            var credentials = await _credentialStorage
                .Get(MexcConstants.ExchangeId)
                .ConfigureAwait(false);

            if (credentials is null || !credentials.IsValid)
                return OrderExecutionResult.Failed(
                    MexcOrderErrorMessages.CredentialsNotAvailable,
                    responseTimestamp: DateTimeOffset.UtcNow);

            // Credentials that pass the general check but are not valid for spot get their own
            // message.
            if (!credentials.IsValidForMarket(Core.Common.MarketType.Spot))
                return OrderExecutionResult.Failed(
                    MexcOrderErrorMessages.CredentialsMarketMismatch,
                    responseTimestamp: DateTimeOffset.UtcNow);

            // 3. Параметры ордера
            string symbolVal = intent.Instrument.Symbol.Value;
            // Any side other than Buy is sent as a sell.
            string sideStr   = intent.Side == Core.UserData.OrderSide.Buy ? MexcConstants.OrderSideBuy : MexcConstants.OrderSideSell;
            string typeStr   = ToMexcOrderType(intent.Type);
            // Invariant culture keeps the dot as the decimal separator whatever the thread
            // culture, so 0.5 is sent as "0.5" and not "0,5".
            string quantityStr = intent.Quantity.Value.ToString(
                CultureInfo.InvariantCulture);
            // Price is formatted even for market orders, where it appears only in the log.
            string priceStr = intent.Price.Value.ToString(
                CultureInfo.InvariantCulture);

            // 4. Тело запроса (query-параметры подписанного запроса MEXC)
            string body = $"symbol={symbolVal}&side={sideStr}&type={typeStr}&quantity={quantityStr}";

            // Only market orders omit the price. Limit, LimitMaker and any other type that reaches
            // this point send it; for example, a limit order at 30000 has "&price=30000" appended.
            if (intent.Type != Core.UserData.OrderType.Market)
            {
                body += $"&price={priceStr}";
            }

            // The client id is sent only when present, and the same value, or an empty string, is
            // echoed in the success result.
            if (!string.IsNullOrEmpty(intent.PendingClientOrderId))
                body += $"&newClientOrderId={intent.PendingClientOrderId}";

            Logger.LogInformation(MexcOrderLogMessages.PlacingOrder, symbolVal, sideStr, typeStr, quantityStr, priceStr);

            var response = await PostSigned<MexcSpotOrderResponseDto>(
                MexcConstants.SpotOrderPath, body, credentials, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // The exchange's string id becomes the long id reported to callers.
            long exchangeOrderId = MexcIdConverter.ParseOrderId(response.OrderId!);

            // Регистрируем orderId в реестре для последующей отмены
            if (!string.IsNullOrEmpty(response.OrderId))
                RegisterOrderId(response.OrderId);

            Logger.LogInformation(MexcOrderLogMessages.OrderAccepted, exchangeOrderId, response.OrderId, symbolVal);

            // The status is the fixed new-order constant and the decimal argument is 0, neither
            // read from the reply. The timestamp is local UTC time, not TransactTime.
            return OrderExecutionResult.Succeeded(
                exchangeOrderId,
                intent.PendingClientOrderId ?? string.Empty,
                MexcConstants.OrderStatusNew,
                0m,
                DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException hex)
        {
            // The caller gets the mapped text, while the log keeps the raw exception message.
            string friendly = MapLocalizedApiError(hex.Message);
            Logger.LogError(hex, MexcOrderLogMessages.OrderPlaceFailed, hex.Message);
            return OrderExecutionResult.Failed(friendly, responseTimestamp: DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            // Any other exception, cancellation included, returns its message unchanged.
            Logger.LogError(ex, MexcOrderLogMessages.OrderPlaceError);
            return OrderExecutionResult.Failed(ex.Message, responseTimestamp: DateTimeOffset.UtcNow);
        }
    }

    // ── Вспомогательные методы ───────────────────────────────────────────────

    public (bool IsValid, string? Error) Validate(Core.Trading.OrderIntent intent)
    {
        // The checks run in order and the first one that fails decides the error.
        if (string.IsNullOrEmpty(intent.Instrument.Symbol.Value))
            return (false, MexcOrderErrorMessages.InstrumentMissing);

        if (intent.Quantity.Value <= 0)
            return (false, MexcOrderErrorMessages.QuantityInvalid);

        // A limit order with price 0 fails here, while a market order with price 0 passes.
        if (intent.Type != Core.UserData.OrderType.Market && intent.Price.Value <= 0)
            return (false, MexcOrderErrorMessages.PriceRequired);

        // Stop and take-profit types are always rejected on spot. The message depends on whether
        // the intent is an Algorithm, non-reduce-only order or an exit order.
        if (intent.Type is Core.UserData.OrderType.StopLossLimit
            or Core.UserData.OrderType.StopLoss
            or Core.UserData.OrderType.TakeProfitLimit
            or Core.UserData.OrderType.TakeProfit)
        {
            // An Algorithm intent that does not reduce a position gets the "not supported" text, and
            // all other sources get the exit-rejection text.
            if (intent.Source == Core.Trading.OrderIntentSource.Algorithm && !intent.ReduceOnly)
                return (false, MexcOrderErrorMessages.SpotStopNotSupported);
            return (false, MexcOrderErrorMessages.SpotExitOrderRejected);
        }

        // The error is null only on success. Execute dereferences it only when IsValid is false.
        return (true, null);
    }

    public async Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default)
    {
        // Like Execute, Cancel reports every failure as a result instead of throwing.
        try
        {
            TradeSystem.Core.Credentials.ExchangeCredentials? credentials = await _credentialStorage.Get(MexcConstants.ExchangeId).ConfigureAwait(false);
            // Unlike Execute, Cancel does not check whether the credentials are valid for the spot
            // market.
            if (credentials is null || !credentials.IsValid)
                return OrderCancelResult.Failed(MexcOrderErrorMessages.CredentialsNotAvailable);

            string body = "symbol=" + symbol;
            // A long id helps only if Execute or RegisterOrderId stored it earlier in this
            // process.
            string? mexcOrderId = orderId.HasValue
                ? ResolveOrderId(orderId.Value)
                : null;

            // A registered exchange id takes precedence over the client id. For example, orderId
            // 123 that was never registered, together with clientOrderId "abc", sends
            // origClientOrderId=abc. If no usable id exists, the failure text embeds orderId,
            // which is empty when null.
            if (!string.IsNullOrEmpty(mexcOrderId))
                body += "&orderId=" + mexcOrderId;
            else if (!string.IsNullOrEmpty(clientOrderId))
                body += "&origClientOrderId=" + clientOrderId;
            else
                return OrderCancelResult.Failed($"{MexcOrderErrorMessages.CancelMissingIdsPrefix}{orderId}{MexcOrderErrorMessages.CancelMissingIdsSuffix}");

            Logger.LogInformation(MexcOrderLogMessages.CancelOrder, symbol, mexcOrderId, clientOrderId);

            // The cancel goes to the same order path as placement, but uses DELETE.
            MexcSpotCancelResponseDto response = await DeleteSigned<MexcSpotCancelResponseDto>(MexcConstants.SpotOrderPath, body, credentials, cancellationToken: cancellationToken).ConfigureAwait(false);

            // The reply's id is preferred. Without one, the caller's long id is reported, or 0 if
            // none was given.
            long parsedId = !string.IsNullOrEmpty(response.OrderId) ? MexcIdConverter.ParseOrderId(response.OrderId) : orderId.GetValueOrDefault();

            Logger.LogInformation(MexcOrderLogMessages.CancelAccepted, parsedId);

            // The result echoes the caller's client id, or an empty string, not a value taken from
            // the reply.
            return OrderCancelResult.Succeeded(parsedId, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException ex)
        {
            // Same mapping as in Execute. The raw message goes only to the log.
            string friendly = MapLocalizedApiError(ex.Message);
            Logger.LogError(ex, MexcOrderLogMessages.CancelFailed, ex.Message);
            return OrderCancelResult.Failed(friendly);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, MexcOrderLogMessages.CancelError);
            return OrderCancelResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Модификация ордеров на споте MEXC не поддерживается: всегда возвращает отказ.
    /// </summary>
    public Task<OrderModifyResult> Modify(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        Core.UserData.OrderSide side,
        Core.Trading.ActiveOrderKind kind = Core.Trading.ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default)
        => Task.FromResult(
            OrderModifyResult.Failed(
                kind == Core.Trading.ActiveOrderKind.Regular
                    ? MexcOrderErrorMessages.SpotLimitNotModifiable
                    : MexcOrderErrorMessages.SpotStopPrefix));

    /// <summary>
    /// Сопоставляет известные подстроки сообщений об ошибках MEXC
    /// (<see cref="HttpRequestException.Message"/>) с текстами из <see cref="MexcOrderErrorMessages"/>.
    /// Если совпадений нет, возвращает исходное сообщение.
    /// </summary>
    private static string MapLocalizedApiError(string hexMessage)
    {
        // Checks run in this order and the first match wins. Each error is tested against two
        // stored substrings with string.Contains, which compares ordinally and is case-sensitive.
        if (hexMessage.Contains(MexcOrderErrorMessages.ApiInvalidSignatureRab) ||
            hexMessage.Contains(MexcOrderErrorMessages.ApiInvalidSignatureBottom))
            return MexcOrderErrorMessages.MapInvalidSignature;
        if (hexMessage.Contains(MexcOrderErrorMessages.ApiIpNotWhitelistRab) ||
            hexMessage.Contains(MexcOrderErrorMessages.ApiIpNotWhitelistBottom))
            return MexcOrderErrorMessages.MapIpNotWhitelisted;
        if (hexMessage.Contains(MexcOrderErrorMessages.ApiRecvWindowRab) ||
            hexMessage.Contains(MexcOrderErrorMessages.ApiRecvWindowBottom))
            return MexcOrderErrorMessages.MapRecvWindow;
        if (hexMessage.Contains(MexcOrderErrorMessages.ApiInsufficientBalanceRab) ||
            hexMessage.Contains(MexcOrderErrorMessages.ApiInsufficientBalanceBottom))
            return MexcOrderErrorMessages.MapInsufficientBalance;
        if (hexMessage.Contains(MexcOrderErrorMessages.ApiOrderQuantityTooSmallRab) ||
            hexMessage.Contains(MexcOrderErrorMessages.ApiOrderQuantityTooSmallBottom))
            return MexcOrderErrorMessages.MapOrderQuantityTooSmall;
        if (hexMessage.Contains(MexcOrderErrorMessages.ApiInvalidSymbolRab) ||
            hexMessage.Contains(MexcOrderErrorMessages.ApiInvalidSymbolBottom))
            return MexcOrderErrorMessages.MapInvalidSymbol;
        // A message that matches no known substring is returned as it is.
        return hexMessage;
    }

    /// <summary>
    /// Any type without its own case maps to a limit order. Execute never sends the stop and
    /// take-profit types here because Validate rejects them first.
    /// </summary>
    private static string ToMexcOrderType(Core.UserData.OrderType type)
        => type switch
        {
            Core.UserData.OrderType.Market => MexcConstants.OrderTypeMarket,
            Core.UserData.OrderType.Limit => MexcConstants.OrderTypeLimit,
            Core.UserData.OrderType.LimitMaker => MexcConstants.OrderTypeLimitMaker,
            _ => MexcConstants.OrderTypeLimit,
        };
}
