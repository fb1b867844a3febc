using Microsoft.Extensions.Logging;
using System.Globalization;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;
using TradeSystem.Services.BingX.Spot.Trading.Dto;

namespace TradeSystem.Services.BingX.Spot.Trading;

/// <summary>
/// Загрузчик открытых ордеров спотового торгового контура BingX.
/// Выполняет <c>GET /openApi/spot/v1/trade/openOrders</c>; эндпоинт
/// возвращает только активные ордера (<c>NEW</c>/<c>PARTIALLY_FILLED</c>),
/// поэтому статус обязан быть одним из двух поддерживаемых типов в
/// <see cref="ActiveOrder"/>.
/// </summary>
public sealed class BingXSpotOpenOrdersLoader : IOpenOrdersLoader
{
    private const string OpenOrdersEndpoint = "/openApi/spot/v1/trade/openOrders";

    /// <summary>Профиль рынка — спотовый.</summary>
    public MarketType MarketType => MarketType.Spot;

    private readonly BingXOpenOrdersHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<BingXSpotOpenOrdersLoader> _logger;

    /// <summary>
    /// Создаёт загрузчик открытых ордеров на переданных ресурсах спотового
    /// контура BingX.
    /// </summary>
    public BingXSpotOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BingXSpotOpenOrdersLoader> logger,
        IServerTimeSynchronizer timeSynchronizer)
    {
        // The label "Spot" is passed so the shared HTTP service can tag its requests and logs by
        // market.
        _http = new BingXOpenOrdersHttpService(httpClient, logger, timeSynchronizer, "Spot");
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    /// <summary>
    /// Загружает открытые спотовые ордера BingX через REST:
    /// <c>GET /openApi/spot/v1/trade/openOrders</c>. При непустом
    /// <paramref name="symbol"/> запрос фильтруется по инструменту.
    /// Ошибки API и транспорта логируются и перебрасываются в вызывающий код;
    /// для невалидной учётной записи возвращается пустой список.
    /// </summary>
    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Missing or invalid credentials return an empty list without calling the exchange.
            ExchangeCredentials? credentials = await _credentialStorage.Get("BingX");
            if (credentials is null || !credentials.IsValid)
            {
                return Array.Empty<ActiveOrder>();
            }

            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(symbol))
            {
                parameters["symbol"] = symbol;
            }

            BingXApiResponse<BingXSpotOpenOrdersData> response =
                await _http.GetOpenOrders<BingXSpotOpenOrdersData>(
                    OpenOrdersEndpoint, parameters, credentials, cancellationToken);

            // A failed response with no data and an empty order list both return an empty result,
            // so callers cannot tell them apart.
            if (response.Data?.Orders is not { Count: > 0 } orders)
            {
                return Array.Empty<ActiveOrder>();
            }

            var result = new List<ActiveOrder>(orders.Count);
            // Orders that fail mapping are skipped individually, so one bad record does not empty
            // the whole result.
            foreach (BingXSpotOrderDto dto in orders)
            {
                ActiveOrder? mapped = MapToActiveOrder(dto);
                if (mapped is not null)
                {
                    result.Add(mapped.Value);
                }
            }

            _logger.LogInformation(
                "[Service] [BingX] [Spot] [OpenOrders] Загружено открытых ордеров: {Count}",
                result.Count);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [Spot] [OpenOrders] Ошибка загрузки открытых ордеров");
            throw;
        }
    }

    private ActiveOrder? MapToActiveOrder(BingXSpotOrderDto dto)
    {
        // Records without a symbol or a positive id are dropped, since the id and symbol identify
        // the order downstream.
        if (string.IsNullOrEmpty(dto.Symbol) || dto.OrderId <= 0)
        {
            return null;
        }

        // Эндпоинт гарантированно возвращает только активные ордера, однако
        // статус проверяется явно — ActiveOrder не допускает других значений
        // (FILLED, CANCELED и т.п. для него смысла не имеет).
        string status = dto.Status?.ToUpperInvariant() ?? string.Empty;
        // "PENDING" is accepted alongside "NEW" because the push stream reports an open order as
        // PENDING; both map to New, and anything else falls to Pending and is rejected below.
        OrderStatus mappedStatus = status switch
        {
            "NEW" or "PENDING" => OrderStatus.New,
            "PARTIALLY_FILLED" => OrderStatus.PartiallyFilled,
            _ => OrderStatus.Pending
        };
        if (mappedStatus is not (OrderStatus.New or OrderStatus.PartiallyFilled))
        {
            return null;
        }

        // У условных ордеров TAKE_STOP_*, TRIGGER_* порог срабатывания — поле
        // stopPrice; у обычных LIMIT/MARKET — price. Если у условного ордера
        // стоп-цена не пришла, используется price.
        string typeUpper = dto.Type?.ToUpperInvariant() ?? "LIMIT";
        bool isConditional = typeUpper is "TAKE_STOP_MARKET"
            or "TAKE_STOP_LIMIT"
            or "TRIGGER_MARKET"
            or "TRIGGER_LIMIT";

        decimal price = isConditional
            ? Parse(dto.EffectiveStopPrice)
            : Parse(dto.Price);
        // A conditional order with no usable stop price falls back to price; an ordinary order
        // re-parses the same price, so a non-positive value still ends in rejection.
        if (price <= 0m)
        {
            price = Parse(dto.Price);
        }
        if (price <= 0m)
        {
            return null;
        }

        decimal quantity = Parse(dto.OrigQty);
        decimal executedQuantity = Parse(dto.ExecutedQty);
        // Clamped at zero so an executed quantity above the original never yields a negative
        // remainder; unparsable quantities count as zero.
        decimal remainingQuantity = Math.Max(0m, quantity - executedQuantity);

        // Any side other than a case-insensitive "SELL", including a missing one, becomes Buy.
        OrderSide side = string.Equals(dto.Side, "SELL", StringComparison.OrdinalIgnoreCase)
            ? OrderSide.Sell
            : OrderSide.Buy;

        string clientOrderId = dto.EffectiveClientOrderId ?? string.Empty;
        // A missing or zero creation time is replaced by the load moment, so the value is never
        // null despite the nullable type.
        DateTimeOffset? createdAtUtc = dto.Time > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(dto.Time)
            : DateTimeOffset.UtcNow;
        ActiveOrderKind kind = DetermineKind(clientOrderId, typeUpper, isConditional);

        return new ActiveOrder(
            orderId: dto.OrderId,
            clientOrderId: clientOrderId,
            symbol: dto.Symbol!,
            exchangeId: "BingX",
            marketType: MarketType.Spot,
            price: price,
            remainingQuantity: remainingQuantity,
            originalQuantity: quantity,
            side: side,
            status: mappedStatus,
            createdAt: createdAtUtc,
            kind: kind);
    }

    /// <summary>
    /// Определяет <see cref="ActiveOrderKind"/> ордера. Основной признак —
    /// префикс ClientOrderId ("PS", "SL", "TP"). Если префикса нет,
    /// используется фоллбэк по isConditional и по типу ордера.
    /// </summary>
    private static ActiveOrderKind DetermineKind(string clientOrderId, string type, bool isConditional)
    {
        if (clientOrderId.Length >= 2)
        {
            // The first two characters are compared case-sensitively, so "sl" or "tp" prefixes
            // fall through to the type-based fallback.
            ActiveOrderKind? marked = clientOrderId[..2] switch
            {
                "PS" => ActiveOrderKind.PendingStop,
                "SL" => ActiveOrderKind.StopLoss,
                "TP" => ActiveOrderKind.TakeProfit,
                _ => null
            };
            if (marked is { } kind)
            {
                return kind;
            }
        }

        if (!isConditional)
        {
            return ActiveOrderKind.Regular;
        }

        // Without a prefix, TRIGGER_* orders count as early exits and TAKE_STOP_* as stop-losses;
        // plain LIMIT/MARKET orders are always entries.
        return type.StartsWith("TRIGGER", StringComparison.Ordinal)
            ? ActiveOrderKind.PendingStop
            : ActiveOrderKind.StopLoss;
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts signs, exponents and '.' decimals
    /// regardless of machine locale; null, empty or unparsable input gives 0, which callers treat
    /// as absent.
    /// </summary>
    private static decimal Parse(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result)
            ? result
            : 0m;

    /// <summary>
    /// Thin wrapper that exposes the signed GET of the shared authenticated service and supplies
    /// the market label it requires.
    /// </summary>
    private sealed class BingXOpenOrdersHttpService : BingXAuthenticatedHttpService
    {
        private readonly string _label;

        protected override string MarketTypeLabel => _label;

        public BingXOpenOrdersHttpService(
            HttpClient httpClient,
            ILogger logger,
            IServerTimeSynchronizer timeSynchronizer,
            string label)
            : base(httpClient, logger, timeSynchronizer)
        {
            _label = label;
        }

        public Task<BingXApiResponse<T>> GetOpenOrders<T>(
            string endpoint,
            IReadOnlyDictionary<string, string> parameters,
            ExchangeCredentials credentials,
            CancellationToken cancellationToken) =>
            GetSigned<T>(endpoint, parameters, credentials, cancellationToken);
    }
}
