/*
 * Loads open USDT-M futures orders from BingX with a signed GET and maps each raw record to an
 * ActiveOrder. Missing or invalid credentials and an empty response both yield an empty list,
 * while request failures are logged and rethrown to the caller. Records are dropped when they lack
 * a symbol or positive id, when their status is not open, or when no positive price can be parsed.
 * Conditional order types take their stop price as the order price and are classed as stop-loss,
 * take-profit or pending stop. Requests go through a private nested subclass that exposes the base
 * class's signed GET.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;
using TradeSystem.Services.BingX.UsdtFutures.Trading.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.Trading;

/// <summary>
/// Загрузчик открытых ордеров BingX для USDT-M фьючерсов.
/// GET /openApi/swap/v2/trade/openOrders
/// </summary>
public sealed class BingXUsdtFuturesOpenOrdersLoader : IOpenOrdersLoader
{
    private const string OpenOrdersEndpoint = "/openApi/swap/v2/trade/openOrders";

    /// <summary>
    /// The loader does not derive from the HTTP base class; it reaches GetSigned through this
    /// nested wrapper.
    /// </summary>
    private readonly BingXOpenOrdersHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<BingXUsdtFuturesOpenOrdersLoader> _logger;

    public MarketType MarketType => MarketType.Futures;

    public BingXUsdtFuturesOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BingXUsdtFuturesOpenOrdersLoader> logger,
        IServerTimeSynchronizer timeSynchronizer)
    {
        _http = new BingXOpenOrdersHttpService(httpClient, logger, timeSynchronizer, "Swap");
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(string? symbol = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Credentials are read on every call, so a change in storage applies to the next load.
            var credentials = await _credentialStorage.Get("BingX");
            if (credentials is null || !credentials.IsValid)
                return Array.Empty<ActiveOrder>();

            var parameters = new Dictionary<string, string>();
            // Without a symbol no filter parameter is sent and orders for all symbols are
            // requested.
            if (!string.IsNullOrEmpty(symbol))
                parameters["symbol"] = symbol;

            var response = await _http.GetOpenOrders<BingXUsdtFuturesOpenOrdersData>(
                OpenOrdersEndpoint, parameters, credentials, cancellationToken);

            if (response.Data?.Orders is null || response.Data.Orders.Count == 0)
                return Array.Empty<ActiveOrder>();

            // Capacity is the raw count; records dropped by the mapper make the final list
            // shorter.
            var orders = new List<ActiveOrder>(response.Data.Orders.Count);
            foreach (var dto in response.Data.Orders)
            {
                var mapped = MapToActiveOrder(dto);
                if (mapped.HasValue)
                    orders.Add(mapped.Value);
            }

            _logger.LogInformation("[Service] [BingX] [Swap] [OpenOrders] Загружено открытых ордеров: {Count}", orders.Count);
            return orders;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [Swap] [OpenOrders] Ошибка загрузки открытых ордеров");
            // Rethrown after logging, so callers such as the trigger poller see the failure and
            // decide whether to retry.
            throw;
        }
    }

    private ActiveOrder? MapToActiveOrder(BingXUsdtFuturesOpenOrderDto dto)
    {
        if (string.IsNullOrEmpty(dto.Symbol) || dto.OrderId <= 0)
            return null;

        // A null or unknown status falls through to Filled and the order is dropped below;
        // "pending" upper-cases to "PENDING" and maps to New.
        var statusStr = dto.Status?.ToUpperInvariant() ?? string.Empty;
        var status = statusStr switch
        {
            "NEW" or "PENDING" => OrderStatus.New,
            "PARTIALLY_FILLED" => OrderStatus.PartiallyFilled,
            _ => OrderStatus.Filled
        };

        if (status != OrderStatus.New && status != OrderStatus.PartiallyFilled)
            return null;

        // A missing type is treated as LIMIT, which makes the order non-conditional.
        var typeStr = dto.Type?.ToUpperInvariant() ?? "LIMIT";
        var isConditional = typeStr is "STOP_MARKET" or "STOP"
            or "TAKE_PROFIT_MARKET" or "TAKE_PROFIT"
            or "TRIGGER_MARKET" or "TRIGGER_LIMIT";

        // Falls back to the plain price when the stop price is missing or non-positive, e.g. a
        // TAKE_PROFIT with empty stopPrice and price "1.5" gets 1.5; if both are 0 the order is
        // dropped.
        var price = isConditional ? Parse(dto.StopPrice) : Parse(dto.Price);
        if (price <= 0)
            price = Parse(dto.Price);
        if (price <= 0)
            return null;

        var origQty = Parse(dto.OrigQty);
        var executed = Parse(dto.ExecutedQty);
        // Clamped at zero: origQty 2 and executedQty 3 give 0, and unparseable quantities count as
        // 0.
        var remaining = Math.Max(0, origQty - executed);

        // Any side other than SELL, including null, is treated as Buy.
        var side = string.Equals(dto.Side, "SELL", StringComparison.OrdinalIgnoreCase) ? OrderSide.Sell : OrderSide.Buy;

        var kind = DetermineKind(typeStr, isConditional);

        // A missing or zero timestamp is replaced by the current UTC time.
        var createdAt = dto.Time > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(dto.Time)
            : DateTimeOffset.UtcNow;

        return new ActiveOrder(
            orderId: dto.OrderId,
            clientOrderId: dto.ClientOrderId ?? string.Empty,
            symbol: dto.Symbol,
            exchangeId: "BingX",
            marketType: MarketType.Futures,
            price: price,
            remainingQuantity: remaining,
            originalQuantity: origQty,
            side: side,
            status: status,
            createdAt: createdAt,
            kind: kind
        );
    }

    /// <summary>
    /// TRIGGER_MARKET and TRIGGER_LIMIT become PendingStop, a kind the trigger poller skips; every
    /// non-conditional type is Regular.
    /// </summary>
    private static ActiveOrderKind DetermineKind(string type, bool isConditional)
    {
        if (!isConditional) return ActiveOrderKind.Regular;

        return type switch
        {
            "TAKE_PROFIT_MARKET" or "TAKE_PROFIT" => ActiveOrderKind.TakeProfit,
            "STOP_MARKET" or "STOP" => ActiveOrderKind.StopLoss,
            _ => ActiveOrderKind.PendingStop
        };
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same under any locale, and null or unparseable text
    /// yields 0, which callers treat as missing.
    /// </summary>
    private static decimal Parse(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// Exists only to make the protected signed GET reachable from the loader, with a configurable
    /// market-type label.
    /// </summary>
    private sealed class BingXOpenOrdersHttpService : BingXAuthenticatedHttpService
    {
        private readonly string _label;

        protected override string MarketTypeLabel => _label;

        public BingXOpenOrdersHttpService(HttpClient httpClient, ILogger logger, IServerTimeSynchronizer timeSynchronizer, string label)
            : base(httpClient, logger, timeSynchronizer)
        {
            _label = label;
        }

        public Task<BingXApiResponse<T>> GetOpenOrders<T>(string endpoint, IReadOnlyDictionary<string, string> parameters,
            Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken)
            => GetSigned<T>(endpoint, parameters, credentials, cancellationToken);
    }
}
