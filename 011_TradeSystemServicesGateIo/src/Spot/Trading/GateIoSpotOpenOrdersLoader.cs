/*
 * Loads the account's open spot orders on GateIo as one list of ActiveOrder values. The list joins
 * plain orders from /spot/open_orders with trigger orders from /spot/price_orders. Credentials are
 * fetched first, and without valid ones no request is made. Each endpoint is read and mapped on
 * its own, so a failure in one is logged and leaves the other's orders intact. The trigger pass
 * reads the shared conditional-order registry and, on an unfiltered load, prunes it so its stored
 * kinds follow the orders still open.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.Spot.Trading;

public sealed class GateIoSpotOpenOrdersLoader : IOpenOrdersLoader
{
    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Shared registry keyed here by market type, pair and order id. MapConditional reads kinds
    /// from it, and LoadConditional prunes it.
    /// </summary>
    private readonly GateIoConditionalOrderRegistry _registry;
    private readonly ILogger<GateIoSpotOpenOrdersLoader> _logger;

    public MarketType MarketType => MarketType.Spot;

    public GateIoSpotOpenOrdersLoader(
        GateIoAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        GateIoConditionalOrderRegistry registry,
        ILogger<GateIoSpotOpenOrdersLoader> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _registry = registry;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(string? symbol = null, CancellationToken cancellationToken = default)
    {
        // A missing or invalid credential set returns an empty list straight away, without calling
        // either endpoint.
        var credentials = await _credentialStorage.Get("GateIo");
        if (credentials is null || !credentials.IsValid)
            return Array.Empty<ActiveOrder>();

        var orders = new List<ActiveOrder>();
        // Regular orders always come before conditional ones in the returned list.
        orders.AddRange(await LoadRegular(symbol, credentials, cancellationToken));
        orders.AddRange(await LoadConditional(symbol, credentials, cancellationToken));
        _logger.LogInformation(
            "[Service] [GateIo] [Spot] [OpenOrders] Загружено {Count} ордеров (symbol={Symbol})",
            orders.Count, symbol ?? "*");
        return orders;
    }

    private async Task<List<ActiveOrder>> LoadRegular(string? symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var result = new List<ActiveOrder>();
        try
        {
            // The response is an array of groups, each holding a currency_pair and its own orders
            // array.
            using var document = await _http.GetAsync(
                "/spot/open_orders",
                new Dictionary<string, string> { ["account"] = "spot" },
                credentials,
                cancellationToken);

            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return result;

            foreach (var group in document.RootElement.EnumerateArray())
            {
                var groupPair = GateIoJson.ReadString(group, "currency_pair");
                // The endpoint is not given the symbol, so filtering happens here by exact,
                // case-sensitive match on the group's pair. A null or empty symbol keeps every
                // group.
                if (!string.IsNullOrEmpty(symbol) && !string.Equals(groupPair, symbol, StringComparison.Ordinal))
                    continue;

                if (!group.TryGetProperty("orders", out var orders) || orders.ValueKind != System.Text.Json.JsonValueKind.Array)
                    continue;

                foreach (var order in orders.EnumerateArray())
                {
                    var mapped = MapRegular(order);
                    if (mapped.HasValue)
                        result.Add(mapped.Value);
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged rather than thrown, and orders mapped before the failure are
            // still returned. Cancellation surfaces as an exception too, so it lands here as well.
            _logger.LogError(ex, "[Service] [GateIo] [Spot] [OpenOrders] Ошибка загрузки обычных ордеров");
        }

        return result;
    }

    private ActiveOrder? MapRegular(System.Text.Json.JsonElement order)
    {
        var pair = GateIoJson.ReadString(order, "currency_pair");
        var orderId = GateIoTradingMath.ReadId(order);
        // Entries without a pair or a positive id are skipped.
        if (string.IsNullOrEmpty(pair) || orderId <= 0)
            return null;

        // A missing status counts as open. Any other status drops the order.
        var status = GateIoJson.ReadString(order, "status") ?? "open";
        if (!string.Equals(status, "open", StringComparison.OrdinalIgnoreCase))
            return null;

        var side = GateIoUserDataMapping.SideFromString(GateIoJson.ReadString(order, "side"));
        var type = GateIoJson.ReadString(order, "type");
        var requestedBase = GateIoJson.ReadDecimalOrDefault(order, "amount");
        var remainingBase = GateIoJson.ReadDecimalOrDefault(order, "left");
        var price = GateIoJson.ReadDecimalOrDefault(order, "price");
        // Orders without a positive price are dropped before any other field is used.
        if (price <= 0)
            return null;

        var marketType = MarketType.Spot;
        var clientOrderId = GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(order, "text"));
        var timeMs = GateIoUserDataMapping.ReadTimeMs(order, "create_time_ms", "create_time");
        // Only a buy of type market takes the zero-quantity branch. Sells and non-market buys
        // report their own amount and left.
        var isMarket = side == OrderSide.Buy && string.Equals(type, "market", StringComparison.OrdinalIgnoreCase);

        decimal remainingReported;
        decimal requested;
        if (isMarket)
        {
            remainingReported = 0m;
            requested = 0m;
        }
        else
        {
            remainingReported = Math.Max(0, remainingBase);
            requested = requestedBase;
        }

        return new ActiveOrder(
            orderId,
            clientOrderId,
            pair,
            "GateIo",
            marketType,
            price,
            remainingReported,
            requested,
            side,
            remainingBase < requestedBase && requestedBase > 0 ? OrderStatus.PartiallyFilled : OrderStatus.New,
            null,
            timeMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(timeMs) : DateTimeOffset.UtcNow,
            null,
            GateIoOrderText.KindFromPrefix(clientOrderId).GetValueOrDefault());
    }

    private async Task<List<ActiveOrder>> LoadConditional(string? symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var result = new List<ActiveOrder>();
        var activeIds = new List<long>();

        try
        {
            // The query asks only for open orders on the normal account and makes a single call,
            // so at most 100 orders come back.
            var query = new Dictionary<string, string>
            {
                ["status"] = "open",
                ["account"] = "normal",
                ["limit"] = "100"
            };
            if (!string.IsNullOrEmpty(symbol))
                query["market"] = symbol;

            using var document = await _http.GetAsync("/spot/price_orders", query, credentials, cancellationToken);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return result;

            foreach (var item in document.RootElement.EnumerateArray())
            {
                var mapped = MapConditional(item);
                if (!mapped.HasValue)
                    continue;

                result.Add(mapped.Value);
                activeIds.Add(mapped.Value.OrderId);
            }

            // The registry is pruned only on an unfiltered load. A symbol-filtered list would make
            // other pairs' entries look stale and remove them.
            if (string.IsNullOrEmpty(symbol))
                _registry.PruneStale(MarketType.Spot, activeIds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Spot] [OpenOrders] Ошибка загрузки условных ордеров");
        }

        return result;
    }

    private ActiveOrder? MapConditional(System.Text.Json.JsonElement item)
    {
        var market = GateIoJson.ReadString(item, "market");
        var id = GateIoTradingMath.ReadId(item);
        if (string.IsNullOrEmpty(market) || id <= 0)
            return null;

        // If put or trigger is absent, a default JsonElement is read instead.
        var put = item.TryGetProperty("put", out var putEl) ? putEl : default;
        var trigger = item.TryGetProperty("trigger", out var triggerEl) ? triggerEl : default;

        var side = GateIoUserDataMapping.SideFromString(GateIoJson.ReadString(put, "side"));
        // A missing rule is treated as "<=" when the kind has to be inferred.
        var rule = GateIoJson.ReadString(trigger, "rule") ?? "<=";
        var stopPrice = GateIoJson.ReadDecimalOrDefault(trigger, "price");
        // Orders whose trigger has no positive price are dropped.
        if (stopPrice <= 0)
            return null;

        ActiveOrderKind kind;
        // The kind is decided in order: the registry entry, then the kind encoded in the put text,
        // then inference from side and rule.
        if (!_registry.TryGet(MarketType.Spot, market, id, out var storedKind))
        {
            var fromText = GateIoOrderText.KindFromText(GateIoJson.ReadString(put, "text"));
            kind = fromText ?? GateIoConditionalKind.Infer(side, rule, false);
        }
        else
        {
            kind = storedKind;
        }

        // A market buy reports amount 0. Otherwise the put amount is used for both the remaining
        // and the requested quantity.
        var amount = side == OrderSide.Buy &&
                     string.Equals(GateIoJson.ReadString(put, "type"), "market", StringComparison.OrdinalIgnoreCase)
            ? 0m
            : GateIoJson.ReadDecimalOrDefault(put, "amount");

        var timeMs = GateIoUserDataMapping.ReadTimeMs(item, "ctime_ms", "ctime");
        // The client order id is rebuilt from the kind and id. The trigger price takes the price
        // slot, and the status is always New.
        return new ActiveOrder(
            id,
            GateIoOrderText.Marker(kind, id),
            market,
            "GateIo",
            MarketType.Spot,
            stopPrice,
            amount,
            amount,
            side,
            OrderStatus.New,
            null,
            timeMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(timeMs) : DateTimeOffset.UtcNow,
            null,
            kind);
    }
}
