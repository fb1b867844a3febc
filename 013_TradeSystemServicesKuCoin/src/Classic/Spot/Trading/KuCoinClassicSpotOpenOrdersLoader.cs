/*
 * Loads the account's open Classic Spot orders over REST and turns each JSON row into an
 * ActiveOrder. LoadOpenOrders reads credentials first, then runs LoadHf and LoadStops one after
 * the other and joins their lists. LoadHf either uses the given symbol or asks the exchange which
 * symbols have active orders, then queries the active list once per symbol and maps each row
 * through MapHf. LoadStops makes a single request for stop orders that have not fired yet. Both
 * loaders share the order registry, which turns each string order id into a long id and is asked
 * for a clientOid when a row has none.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.Trading;

namespace TradeSystem.Services.KuCoin.Classic.Spot.Trading;

/// <summary>
/// Подгрузка открытых ордеров Classic Spot REST'ом.
/// HF-ордера: GET /api/v1/hf/orders/active/symbols → затем GET /api/v1/hf/orders/active?symbol= на каждый.
/// Стоп-ордера: GET /api/v1/stop-order?status=NEW.
/// </summary>
public sealed class KuCoinClassicSpotOpenOrdersLoader : IOpenOrdersLoader {
    private const string HfActivePath = "/api/v1/hf/orders/active";
    private const string HfActiveSymbolsPath = "/api/v1/hf/orders/active/symbols";
    private const string StopOrdersPath = "/api/v1/stop-order";

    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly KuCoinClassicOrderRegistry _registry;
    private readonly ILogger<KuCoinClassicSpotOpenOrdersLoader> _logger;

    public MarketType MarketType => MarketType.Spot;

    public KuCoinClassicSpotOpenOrdersLoader(
        KuCoinAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        KuCoinClassicOrderRegistry registry,
        ILogger<KuCoinClassicSpotOpenOrdersLoader> logger) {
        _http = http;
        _credentialStorage = credentialStorage;
        _registry = registry;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null, CancellationToken cancellationToken = default) {
        var credentials = await _credentialStorage.Get(KuCoinExchange.Id);
        // Missing or invalid credentials give an empty list before any HTTP request is made.
        if (credentials == null || !credentials.IsValid) return Array.Empty<ActiveOrder>();

        var orders = new List<ActiveOrder>();
        // Regular orders load before stop orders. A failure in either is logged and rethrown, so
        // no partial list is returned as the complete set.
        orders.AddRange(await LoadHf(symbol, credentials, cancellationToken));
        orders.AddRange(await LoadStops(symbol, credentials, cancellationToken));

        // A null symbol is logged as "*", meaning all symbols were loaded.
        _logger.LogInformation("[Service] [KuCoin] [Spot] [OpenOrders] Загружено {Count} ордеров (symbol={Symbol})",
            orders.Count, symbol ?? "*");
        return orders;
    }

    private async Task<List<ActiveOrder>> LoadHf(string? symbol,
        TradeSystem.Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken) {
        var result = new List<ActiveOrder>();
        try {
            // Список символов с активными ордерами.
            var symbols = new List<string>();
            // With a symbol given, the symbols endpoint is skipped and only that symbol is
            // queried.
            if (!string.IsNullOrEmpty(symbol)) {
                symbols.Add(symbol);
            } else {
                using var symbolsDoc = await _http.GetAsync(HfActiveSymbolsPath, null, credentials, cancellationToken);
                // The reply must be an object holding a "symbols" array. Any other shape leaves
                // the list empty, so no per-symbol requests follow and the result is empty. Null
                // or empty entries are dropped.
                if (symbolsDoc.RootElement.ValueKind == JsonValueKind.Object &&
                    symbolsDoc.RootElement.TryGetProperty("symbols", out var symArr) &&
                    symArr.ValueKind == JsonValueKind.Array) {
                    foreach (var s in symArr.EnumerateArray()) {
                        var ss = s.GetString();
                        if (!string.IsNullOrEmpty(ss)) symbols.Add(ss);
                    }
                }
            }

            // Requests run one symbol at a time. For example, three symbols with active orders
            // cost one symbols call plus three list calls.
            foreach (var sym in symbols) {
                var query = new Dictionary<string, string> { ["symbol"] = sym };
                using var doc = await _http.GetAsync(HfActivePath, query, credentials, cancellationToken);
                // A reply whose root is not an array adds nothing for that symbol, and the loop
                // moves on to the next one.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (var o in doc.RootElement.EnumerateArray()) {
                    var order = MapHf(o);
                    if (order != null) result.Add(order.Value);
                }
            }
        } catch (OperationCanceledException) { throw; }
          catch (Exception ex) {
              // Cancellation passes through without logging. Any other error is logged and
              // rethrown, so LoadOpenOrders fails as a whole.
              _logger.LogError(ex, "[Service] [KuCoin] [Spot] [OpenOrders] Ошибка загрузки hf/orders/active");
              throw;
          }
        return result;
    }

    /// <summary>
    /// Returns null for rows to skip: a missing symbol or id, "active" explicitly false, or a price
    /// of zero or below.
    /// </summary>
    private ActiveOrder? MapHf(JsonElement o) {
        var symbol = KuCoinJson.ReadString(o, "symbol");
        var id = KuCoinJson.ReadString(o, "id");
        if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(id)) return null;

        // Only an explicit JSON false drops the row. A missing "active" property keeps it.
        if (o.TryGetProperty("active", out var activeEl) && activeEl.ValueKind == JsonValueKind.False) return null;

        var price = KuCoinJson.ReadDecimalOrDefault(o, "price");
        if (price <= 0) return null;

        var clientOid = KuCoinJson.ReadString(o, "clientOid") ?? string.Empty;
        // The id is registered even when clientOid is empty. The registry is then asked for a
        // clientOid stored under the long id, and if it has none the empty string stays.
        var longId = _registry.Register(id, clientOid);
        if (clientOid.Length == 0) clientOid = _registry.ClientOidOf(longId) ?? string.Empty;

        var size = KuCoinJson.ReadDecimalOrDefault(o, "size");
        var dealSize = KuCoinJson.ReadDecimalOrDefault(o, "dealSize");
        // Remaining quantity is size minus dealSize, floored at zero. Size 10 with dealSize 4
        // gives 6, and dealSize 12 gives 0.
        var remaining = Math.Max(0, size - dealSize);

        // A missing createdAt reads as 0, which later becomes the current UTC time.
        var ts = KuCoinJson.ReadUnixMs(o, "createdAt", out var ms) ? ms : 0;

        // Any side other than "sell", in any case, maps to Buy. Any filled amount marks the order
        // PartiallyFilled. An unrecognised clientOid prefix yields the enum's default kind.
        return new ActiveOrder(
            orderId: longId,
            symbol: symbol,
            clientOrderId: clientOid,
            exchangeId: KuCoinExchange.Id,
            marketType: MarketType.Spot,
            price: price,
            remainingQuantity: remaining,
            originalQuantity: size,
            side: string.Equals(KuCoinJson.ReadString(o, "side"), "sell", StringComparison.OrdinalIgnoreCase)
                ? OrderSide.Sell : OrderSide.Buy,
            status: dealSize > 0 ? OrderStatus.PartiallyFilled : OrderStatus.New,
            createdAt: ts > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ts) : DateTimeOffset.UtcNow,
            kind: KuCoinOrderIds.KindFromPrefix(clientOid).GetValueOrDefault()
        );
    }

    /// <summary>
    /// A single request asks for page 1 with up to 500 untriggered stop orders, narrowed to one
    /// symbol when one is given.
    /// </summary>
    private async Task<List<ActiveOrder>> LoadStops(string? symbol,
        TradeSystem.Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken) {
        var result = new List<ActiveOrder>();
        try {
            // status=NEW — стоп-ордера, еще не сработавшие.
            var query = new Dictionary<string, string> {
                ["status"] = "NEW",
                ["pageSize"] = "500",
                ["currentPage"] = "1"
            };
            if (!string.IsNullOrEmpty(symbol)) query["symbol"] = symbol;

            using var doc = await _http.GetAsync(StopOrdersPath, query, credentials, cancellationToken);
            // A reply without a readable list returns an empty result and does not throw.
            if (!KuCoinJson.TryGetList(doc.RootElement, out var items)) return result;

            foreach (var o in items.EnumerateArray()) {
                var symbolStr = KuCoinJson.ReadString(o, "symbol");
                var id = KuCoinJson.ReadString(o, "id");
                var stopPrice = KuCoinJson.ReadDecimalOrDefault(o, "stopPrice");
                // A stop order's price is its stopPrice. Rows without a symbol, without an id, or
                // with a stopPrice of zero or below are skipped.
                if (string.IsNullOrEmpty(symbolStr) || string.IsNullOrEmpty(id) || stopPrice <= 0) continue;
                // Фильтр по статусу на стороне клиента.
                var statusStr = KuCoinJson.ReadString(o, "status") ?? "NEW";
                // A row with no status counts as NEW, and any other status is dropped.
                if (!string.Equals(statusStr, "NEW", StringComparison.OrdinalIgnoreCase)) continue;

                var clientOid = KuCoinJson.ReadString(o, "clientOid") ?? string.Empty;
                // The same registry steps as MapHf give the long id and fill in a missing
                // clientOid.
                var longId = _registry.Register(id, clientOid);
                if (clientOid.Length == 0) clientOid = _registry.ClientOidOf(longId) ?? string.Empty;

                // An untriggered stop order has filled nothing, so size serves as both the
                // remaining and the original quantity.
                var size = KuCoinJson.ReadDecimalOrDefault(o, "size");
                var ts = KuCoinJson.ReadUnixMs(o, "createdAt", out var ms) ? ms : 0;

                // Status is always New. When the clientOid prefix gives no kind, it falls back
                // to PendingStop.
                result.Add(new ActiveOrder(
                    orderId: longId,
                    symbol: symbolStr,
                    clientOrderId: clientOid,
                    exchangeId: KuCoinExchange.Id,
                    marketType: MarketType.Spot,
                    price: stopPrice,
                    remainingQuantity: size,
                    originalQuantity: size,
                    side: string.Equals(KuCoinJson.ReadString(o, "side"), "sell", StringComparison.OrdinalIgnoreCase)
                        ? OrderSide.Sell : OrderSide.Buy,
                    status: OrderStatus.New,
                    createdAt: ts > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ts) : DateTimeOffset.UtcNow,
                    kind: KuCoinOrderIds.KindFromPrefix(clientOid) ?? ActiveOrderKind.PendingStop
                ));
            }
        } catch (OperationCanceledException) { throw; }
          catch (Exception ex) {
              // As with the regular orders, the error is logged and rethrown, so no partial list
              // is returned.
              _logger.LogError(ex, "[Service] [KuCoin] [Spot] [OpenOrders] Ошибка загрузки stop-order");
              throw;
          }
        return result;
    }
}
