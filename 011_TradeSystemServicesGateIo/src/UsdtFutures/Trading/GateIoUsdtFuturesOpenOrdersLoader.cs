/*
 * Loads a GateIo account's open USDT-M futures orders over authenticated REST and turns them into
 * ActiveOrder values. LoadOpenOrders reads the "GateIo" credentials, then fetches regular orders
 * and price-triggered orders one after the other and joins the two lists. Futures sizes come in
 * contracts, so both mappers multiply by the contract size cache, which is loaded before mapping
 * starts. Kinds of conditional orders are resolved through the shared conditional order registry,
 * and an unfiltered load drops registry entries whose ids are no longer open. An error in either
 * request is logged, and that part adds no further orders instead of failing the whole call.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;
using TradeSystem.Services.GateIo.UsdtFutures.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.Trading;

/// <summary>Открытые ордера GateIo USDT-M futures через REST.</summary>
public sealed class GateIoUsdtFuturesOpenOrdersLoader : IOpenOrdersLoader
{
    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Shared registry of conditional order kinds, keyed by market, symbol and id; it is read while
    /// mapping and pruned after an unfiltered load.
    /// </summary>
    private readonly GateIoConditionalOrderRegistry _registry;
    /// <summary>
    /// Converts a contract count into a base-asset quantity per contract; it is loaded through
    /// EnsureLoadedAsync before any GetOrDefault lookup.
    /// </summary>
    private readonly GateIoContractSizeCache _contractSizes;
    private readonly ILogger<GateIoUsdtFuturesOpenOrdersLoader> _logger;

    public MarketType MarketType => MarketType.Futures;

    public GateIoUsdtFuturesOpenOrdersLoader(
        GateIoAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        GateIoConditionalOrderRegistry registry,
        GateIoContractSizeCache contractSizes,
        ILogger<GateIoUsdtFuturesOpenOrdersLoader> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _registry = registry;
        _contractSizes = contractSizes;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(string? symbol = null, CancellationToken cancellationToken = default)
    {
        // Without stored or valid credentials, no request is made and an empty list is returned.
        var credentials = await _credentialStorage.Get("GateIo");
        if (credentials is null || !credentials.IsValid)
            return Array.Empty<ActiveOrder>();

        var orders = new List<ActiveOrder>();
        // Each sub-loader catches its own errors, so a failure in one still returns the orders of
        // the other.
        orders.AddRange(await LoadRegular(symbol, credentials, cancellationToken));
        orders.AddRange(await LoadConditional(symbol, credentials, cancellationToken));

        // The cache is loaded whenever any order came back; both sub-loaders already load it
        // before they map.
        if (orders.Count > 0)
            await _contractSizes.EnsureLoadedAsync(cancellationToken);

        _logger.LogInformation("[Service] [GateIo] [Futures] [OpenOrders] Загружено {Count} ордеров (symbol={Symbol})",
            orders.Count, symbol ?? "*");
        return orders;
    }

    private async Task<List<ActiveOrder>> LoadRegular(string? symbol, TradeSystem.Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var result = new List<ActiveOrder>();
        try
        {
            // A single request asks for open orders only and is capped at 100 entries.
            var query = new Dictionary<string, string> { ["status"] = "open", ["limit"] = "100" };
            // An empty or null symbol sends no contract filter, so orders across all contracts are
            // returned.
            if (!string.IsNullOrEmpty(symbol))
                query["contract"] = symbol;

            using var doc = await _http.GetAsync("/futures/usdt/orders", query, credentials, cancellationToken);
            // A response that is not a JSON array is treated as having no orders.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            if (doc.RootElement.GetArrayLength() > 0)
                await _contractSizes.EnsureLoadedAsync(cancellationToken);

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var order = MapRegular(item);
                if (order is not null)
                    result.Add(order.Value);
            }
        }
        catch (GateIoApiException ex) when (ex.IsFuturesAccountMissing)
        {
            // нет открытого USDT-M счёта — открытых ордеров быть не может
        }
        catch (Exception ex)
        {
            // Any other error is logged, and the orders mapped before it are still returned.
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [OpenOrders] Ошибка загрузки обычных ордеров");
        }

        return result;
    }

    /// <summary>
    /// Returns null to skip an entry that has no contract, a non-positive id, a status other than
    /// open, or a non-positive price; a missing status counts as open.
    /// </summary>
    private ActiveOrder? MapRegular(JsonElement order)
    {
        var contract = GateIoJson.ReadString(order, "contract");
        var id = GateIoTradingMath.ReadId(order);
        if (string.IsNullOrEmpty(contract) || id <= 0)
            return null;
        var status = GateIoJson.ReadString(order, "status") ?? "open";
        if (!string.Equals(status, "open", StringComparison.OrdinalIgnoreCase))
            return null;

        var orderPrice = GateIoJson.ReadDecimalOrDefault(order, "price");
        if (orderPrice <= 0)
            return null;

        var contractSize = _contractSizes.GetOrDefault(contract);
        var size = GateIoJson.ReadDecimalOrDefault(order, "size");
        var left = GateIoJson.ReadDecimalOrDefault(order, "left");
        // size and left are signed contract counts. For example, size -5, left -3 and contract
        // size 0.01 give quantity 0.05, leftQty 0.03, side Sell and status PartiallyFilled.
        var quantity = Math.Abs(size) * contractSize;
        var leftQty = Math.Abs(left) * contractSize;
        // The side comes from the sign of size, or from left when size is zero; when both are zero
        // the order is Buy.
        var side = (size != 0m ? size : left) < 0 ? OrderSide.Sell : OrderSide.Buy;
        var clientId = GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(order, "text"));
        // The time is read from create_time_ms or create_time; if it is not positive, createdAt
        // falls back to the current UTC time.
        var createTimeMs = GateIoUserDataMapping.ReadTimeMs(order, "create_time_ms", "create_time");

        // The kind is derived from the client id prefix; an unrecognised prefix yields the default
        // enum value.
        return new ActiveOrder(
            orderId: id,
            clientOrderId: clientId,
            symbol: contract,
            exchangeId: "GateIo",
            marketType: MarketType,
            price: orderPrice,
            remainingQuantity: leftQty,
            originalQuantity: quantity,
            side: side,
            status: leftQty < quantity ? OrderStatus.PartiallyFilled : OrderStatus.New,
            createdAt: createTimeMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(createTimeMs) : DateTimeOffset.UtcNow,
            kind: GateIoOrderText.KindFromPrefix(clientId).GetValueOrDefault());
    }

    private async Task<List<ActiveOrder>> LoadConditional(string? symbol, TradeSystem.Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var result = new List<ActiveOrder>();
        // Ids of every mapped conditional order, used as the keep list for PruneStale.
        var activeIds = new List<long>();
        try
        {
            var query = new Dictionary<string, string> { ["status"] = "open", ["limit"] = "100" };
            if (!string.IsNullOrEmpty(symbol))
                query["contract"] = symbol;

            using var doc = await _http.GetAsync("/futures/usdt/price_orders", query, credentials, cancellationToken);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            if (doc.RootElement.GetArrayLength() > 0)
                await _contractSizes.EnsureLoadedAsync(cancellationToken);

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // The contract sits in the nested "initial" object; when that object is absent,
                // null is passed to the size lookup.
                var contract = item.TryGetProperty("initial", out var initial)
                    ? GateIoJson.ReadString(initial, "contract")
                    : null;
                // The callback gives ResolveConditional the registered kind for a symbol and id,
                // or null when the registry has no entry.
                var info = GateIoUsdtFuturesUserDataWsMapper.ResolveConditional(item, _contractSizes.GetOrDefault(contract),
                    (s, id) => _registry.TryGet(MarketType.Futures, s, id, out var kind) ? kind : null);
                // Entries that cannot be resolved, or that have no positive trigger price, are
                // left out.
                if (info is null || info.TriggerPrice <= 0)
                    continue;

                var createTimeMs = GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time");
                // The trigger price is reported as the price, and remaining quantity equals
                // original quantity; the client id is rebuilt from kind and id with Marker.
                result.Add(new ActiveOrder(
                    orderId: info.Id,
                    clientOrderId: GateIoOrderText.Marker(info.Kind, info.Id),
                    symbol: info.Contract,
                    exchangeId: "GateIo",
                    marketType: MarketType,
                    price: info.TriggerPrice,
                    remainingQuantity: info.QuantityBase,
                    originalQuantity: info.QuantityBase,
                    side: info.Side,
                    status: OrderStatus.New,
                    createdAt: createTimeMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(createTimeMs) : DateTimeOffset.UtcNow,
                    kind: info.Kind));
                activeIds.Add(info.Id);
            }

            // Очищаем реестр только после полной выборки по всем контрактам.
            if (string.IsNullOrEmpty(symbol))
                _registry.PruneStale(MarketType.Futures, activeIds);
        }
        catch (GateIoApiException ex) when (ex.IsFuturesAccountMissing)
        {
            // нет открытого USDT-M счёта — открытых ордеров быть не может
        }
        catch (Exception ex)
        {
            // Any other error is logged. When it happens, the registry is not pruned and the
            // orders mapped before it are returned.
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [OpenOrders] Ошибка загрузки условных ордеров");
        }

        return result;
    }
}
