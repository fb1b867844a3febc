/*
 * Loads the account's working futures orders, for one symbol or for all, and turns each entry into
 * an ActiveOrder. It pages first through active regular orders and then through stop orders, using
 * the same credentials for both. LoadList makes sure contract sizes are loaded before Map converts
 * contract counts into coin quantities with the symbol's multiplier. Map registers each exchange
 * order id with the shared order registry to get the numeric id that ActiveOrder needs. Missing or
 * invalid credentials give an empty list rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.Trading;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Trading
{
    /// <summary>
    /// Открытые ордера KuCoin classic фьючерсов — /api/v1/orders?status=active
    /// + /api/v1/stopOrders (стоп-ордера).
    /// Количества в контрактах переводятся в монеты.
    /// </summary>
    public sealed class KuCoinClassicFuturesOpenOrdersLoader : IOpenOrdersLoader
    {
        private const string OrdersPath = "/api/v1/orders";
        private const string StopOrdersPath = "/api/v1/stopOrders";
        /// <summary>
        /// With the 10-page cap in LoadList, at most 2000 entries are read from each list.
        /// </summary>
        private const int PageSize = 200;

        private readonly KuCoinAuthenticatedHttpService _http;
        private readonly ICredentialStorage _credentialStorage;
        private readonly KuCoinClassicOrderRegistry _registry;
        private readonly KuCoinContractSizeCache _contractSizes;
        private readonly ILogger<KuCoinClassicFuturesOpenOrdersLoader> _logger;

        public MarketType MarketType => MarketType.Futures;

        public KuCoinClassicFuturesOpenOrdersLoader(
            KuCoinAuthenticatedHttpService http,
            ICredentialStorage credentialStorage,
            KuCoinClassicOrderRegistry registry,
            KuCoinContractSizeCache contractSizes,
            ILogger<KuCoinClassicFuturesOpenOrdersLoader> logger)
        {
            _http = http;
            _credentialStorage = credentialStorage;
            _registry = registry;
            _contractSizes = contractSizes;
            _logger = logger;
        }

        public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
            string? symbol = null, CancellationToken cancellationToken = default)
        {
            var credentials = await _credentialStorage.Get("KuCoin");
            if (credentials is null || !credentials.IsValid)
                return Array.Empty<ActiveOrder>();

            // Regular orders come first in the result and stop orders follow them; when a symbol
            // is given, the exchange query filters both lists by it.
            var orders = new List<ActiveOrder>();
            orders.AddRange(await LoadList(
                OrdersPath, new Dictionary<string, string> { ["status"] = "active" }, symbol, false,
                credentials, cancellationToken));
            orders.AddRange(await LoadList(
                StopOrdersPath, new Dictionary<string, string>(), symbol, true,
                credentials, cancellationToken));

            _logger.LogInformation(
                "[Service] [KuCoin] [Futures] [OpenOrders] Загружено {Count} ордеров (symbol={Symbol})",
                orders.Count, symbol ?? "*");
            return orders;
        }

        /// <summary>
        /// Fills the query dictionary in place, so each caller passes its own. A failed request is
        /// logged with its path and rethrown, so one failing list fails the whole LoadOpenOrders
        /// call. Cancellation passes through without logging.
        /// </summary>
        private async Task<List<ActiveOrder>> LoadList(
            string path, Dictionary<string, string> query, string? symbol, bool isStop,
            Core.Credentials.ExchangeCredentials credentials, CancellationToken cancellationToken)
        {
            var result = new List<ActiveOrder>();
            try
            {
                if (!string.IsNullOrEmpty(symbol))
                    query["symbol"] = symbol!;
                query["pageSize"] = PageSize.ToString();

                // Reads at most 10 pages and stops early when a response has no list or when the
                // page number reaches totalPage. For example, a totalPage of 3 stops after page 3,
                // and a totalPage read as 0 stops after page 1.
                for (int page = 1; page <= 10; page++)
                {
                    query["currentPage"] = page.ToString();
                    using var doc = await _http.GetAsync(path, query, credentials, cancellationToken);
                    if (!KuCoinJson.TryGetList(doc.RootElement, out var items))
                        break;
                    if (items.GetArrayLength() > 0)
                        await _contractSizes.EnsureLoadedAsync(cancellationToken);

                    foreach (var o in items.EnumerateArray())
                    {
                        var order = Map(o, isStop);
                        if (order != null)
                            result.Add(order.Value);
                    }

                    decimal totalPage = KuCoinJson.ReadDecimalOrDefault(doc.RootElement, "totalPage");
                    if (page >= totalPage)
                        break;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [KuCoin] [Futures] [OpenOrders] Ошибка загрузки {Path}", path);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Returns null for entries with no symbol or id, and for entries that are neither in
        /// status open nor flagged active. It also returns null for limit orders without a positive
        /// price and for stop orders without a positive stop price.
        /// </summary>
        private ActiveOrder? Map(System.Text.Json.JsonElement o, bool isStop)
        {
            string symbol = KuCoinJson.ReadString(o, "symbol");
            string orderId = KuCoinJson.ReadString(o, "id");
            if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(orderId))
                return null;

            // A missing status counts as open, so such an entry is kept even when isActive is
            // false.
            string status = KuCoinJson.ReadString(o, "status") ?? "open";
            bool isActive = KuCoinJson.ReadBool(o, "isActive");
            if (!string.Equals(status, "open", StringComparison.OrdinalIgnoreCase) && !isActive)
                return null;

            string clientOid = KuCoinJson.ReadString(o, "clientOid") ?? string.Empty;
            // When the exchange sends no clientOid, the one the registry already holds for this
            // numeric id is used, or an empty string if it has none.
            long id = _registry.Register(orderId, clientOid);
            if (clientOid.Length == 0)
                clientOid = _registry.ClientOidOf(id) ?? string.Empty;

            var side = string.Equals(KuCoinJson.ReadString(o, "side"), "sell", StringComparison.OrdinalIgnoreCase)
                ? OrderSide.Sell : OrderSide.Buy;
            // Sizes arrive in contracts. For example, size 5, filledSize 2 and multiplier 0.01
            // give a total of 0.05, filled 0.02 and remaining 0.03. Remaining is clamped at zero.
            decimal multiplier = _contractSizes.GetOrDefault(symbol);
            decimal totalBase = KuCoinJson.ReadDecimalOrDefault(o, "size") * multiplier;
            decimal filledBase = KuCoinJson.ReadDecimalOrDefault(o, "filledSize") * multiplier;
            decimal remainingBase = Math.Max(0m, totalBase - filledBase);

            decimal price = KuCoinJson.ReadDecimalOrDefault(o, "price");
            decimal stopPrice = KuCoinJson.ReadDecimalOrDefault(o, "stopPrice");
            bool closeOrder = KuCoinJson.ReadBool(o, "closeOrder");
            bool reduceOnly = KuCoinJson.ReadBool(o, "reduceOnly") || closeOrder;
            long time = KuCoinJson.ReadUnixMs(o, "createdAt", out var t) ? t : 0L;

            ActiveOrderKind kind;
            decimal resultPrice;
            // An entry counts as conditional if it came from the stop list or has a positive
            // stopPrice, so a regular order with a stop price is also priced at its trigger.
            if (isStop || stopPrice > 0m)
            {
                string dir = string.Equals(KuCoinJson.ReadString(o, "stop"), "up", StringComparison.OrdinalIgnoreCase) ? "UP" : "DOWN";
                // A kind encoded in the clientOid prefix wins. Otherwise the kind is inferred from
                // the side, the trigger direction (up gives UP, anything else gives DOWN) and the
                // reduce-only flag, which closeOrder also sets.
                kind = KuCoinOrderIds.KindFromPrefix(clientOid) ?? KuCoinConditional.Infer(side, dir, reduceOnly);
                resultPrice = stopPrice;
                if (closeOrder)
                {
                    // closeOrder — стоп на закрытие всей позиции: количество обнуляем.
                    totalBase = 0m;
                    remainingBase = 0m;
                }
            }
            else
            {
                if (price <= 0m)
                    return null;
                // Plain limit orders take the prefix kind, or the enum's default value when the
                // prefix gives none.
                kind = KuCoinOrderIds.KindFromPrefix(clientOid) ?? default(ActiveOrderKind);
                resultPrice = price;
            }

            if (resultPrice <= 0m)
                return null;

            // The status is PartiallyFilled once any quantity is filled, otherwise New. A missing
            // createdAt falls back to the current time.
            return new ActiveOrder(id, clientOid, symbol, "KuCoin",
                MarketType.Futures, resultPrice, remainingBase, totalBase, side,
                filledBase > 0m ? OrderStatus.PartiallyFilled : OrderStatus.New, createdAt: time > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(time) : DateTimeOffset.UtcNow,
                kind: kind);
        }
    }
}
