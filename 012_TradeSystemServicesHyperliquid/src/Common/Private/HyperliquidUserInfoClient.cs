/*
 * Sends private Hyperliquid /info queries for one wallet and turns the JSON replies into typed
 * records for positions, spot balances, open orders, order status, fills, margin data, role and
 * agents. Each query builds its JSON body by hand with a normalised address and sends it at high
 * priority through QueryAsync, with a request weight that varies from 2 to 120 by query type. Coin
 * names are resolved to symbols through the shared catalog. Missing numeric fields become zero,
 * and array entries that lack their key (coin with oid or tid, or address) are skipped.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>Приватные ответы <c>/info</c>, общие для перпов и спота: позиции, балансы, ордера, сделки, агенты.</summary>
public sealed class HyperliquidUserInfoClient
{
    /// <summary>
    /// Carries every request. The weight and priority come from QueryAsync.
    /// </summary>
    private readonly HyperliquidInfoClient _client;
    /// <summary>
    /// Shared pair catalog used for symbol lookup. The clearinghouse query and SymbolAsync await a
    /// snapshot from it.
    /// </summary>
    private readonly HyperliquidCatalog _catalog;
    private readonly ILogger _logger;

    public HyperliquidUserInfoClient(HyperliquidInfoClient client, HyperliquidCatalog catalog, ILogger logger)
    {
        _client = client;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>Каталог пар.</summary>
    public HyperliquidCatalog Catalog => _catalog;

    /// <summary>Рынок по имени монеты: <c>@10</c> и пара <c>BASE/USDC</c> — спот, остальное — перп.</summary>
    public static MarketType MarketTypeOf(string coin) => coin.StartsWith('@') || coin.Contains('/')
        ? MarketType.Spot : MarketType.Futures;

    /// <summary>Символ Пульта по имени монеты биржи, если пара уже известна из каталога.</summary>
    public string? TrySymbol(string coin)
        => _catalog.Current(MarketTypeOf(coin))?.ByCoin.TryGetValue(coin, out var m) == true ? m.Symbol : null;

    /// <summary>Символ Пульта по монете биржи: из каталога, а при незнакомой паре — после его загрузки.</summary>
    public async Task<string?> SymbolAsync(string coin, CancellationToken cancellationToken)
    {
        // Fast path with no await: uses only the snapshot the catalog already holds for the coin's
        // market.
        var symbol = TrySymbol(coin);
        if (symbol != null)
            return symbol;

        // Awaits the catalog snapshot for the coin's market type, for example spot for "@10". A
        // coin that is still absent yields null rather than an error.
        var snapshot = await _catalog.GetAsync(MarketTypeOf(coin), cancellationToken).ConfigureAwait(false);
        return snapshot.ByCoin.TryGetValue(coin, out var m) ? m.Symbol : null;
    }

    // ---------- аккаунт ----------

    public async Task<HyperliquidClearinghouseState> ClearinghouseStateAsync(string user, CancellationToken cancellationToken)
    {
        // Awaits the futures catalog before querying so that ParseClearinghouseState's TrySymbol
        // can resolve coins. Without it, a position may carry the raw coin name as its symbol.
        await _catalog.GetAsync(MarketType.Futures, cancellationToken).ConfigureAwait(false);
        // The using disposes the parsed document once the records have been built, because
        // ParseClearinghouseState copies every value out.
        using var doc = await QueryAsync($"{{\"type\":\"clearinghouseState\",\"user\":\"{Address(user)}\"}}", 2, cancellationToken).ConfigureAwait(false);
        return ParseClearinghouseState(doc.RootElement);
    }

    public async Task<IReadOnlyList<HyperliquidSpotBalance>> SpotBalancesAsync(string user, CancellationToken cancellationToken)
    {
        // No catalog load here, because spot balances keep the exchange coin name and are never
        // mapped to symbols.
        using var doc = await QueryAsync($"{{\"type\":\"spotClearinghouseState\",\"user\":\"{Address(user)}\"}}", 2, cancellationToken).ConfigureAwait(false);
        return ParseSpotBalances(doc.RootElement);
    }

    /// <summary>Открытые ордера со всех рынков сразу.</summary>
    public async Task<IReadOnlyList<HyperliquidOpenOrder>> FrontendOpenOrdersAsync(string user, CancellationToken cancellationToken)
    {
        // A reply that is not an array yields an empty list. Entries without a coin or an integer
        // oid are dropped by ParseOrder.
        using var doc = await QueryAsync($"{{\"type\":\"frontendOpenOrders\",\"user\":\"{Address(user)}\"}}", 20, cancellationToken).ConfigureAwait(false);
        var orders = new List<HyperliquidOpenOrder>();
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
            foreach (var o in doc.RootElement.EnumerateArray())
            {
                var parsed = ParseOrder(o);
                if (parsed != null) orders.Add(parsed);
            }
        return orders;
    }

    /// <summary>Биржевой статус ордера по <c>oid</c> или <c>cloid</c> — достоверное исполнение при потерянном статусе вставки.</summary>
    public async Task<HyperliquidOrderStatus?> OrderStatusAsync(string user, long? oid, string? cloid, CancellationToken cancellationToken)
    {
        // A numeric oid is written unquoted and a cloid is written as a JSON string in the same
        // oid field. When both are given, the oid wins.
        var reference = oid is { } id ? id.ToString() : $"\"{cloid}\"";
        using var doc = await QueryAsync($"{{\"type\":\"orderStatus\",\"user\":\"{Address(user)}\",\"oid\":{reference}}}", 2, cancellationToken).ConfigureAwait(false);
        var root = doc.RootElement;
        // Returns null unless the top-level status is "order" and the reply holds the nested
        // order.order object.
        if (root.ValueKind != JsonValueKind.Object || !string.Equals(
                HyperliquidJson.ReadString(root, "status"), "order", StringComparison.Ordinal)
            || !root.TryGetProperty("order", out var wrapper) || !wrapper.TryGetProperty("order", out var o))
            return null;
        var order = ParseOrder(o);
        // The order's own status text comes from the outer wrapper, defaulting to empty, next to
        // its statusTimestamp.
        return order is null
            ? null
            : new HyperliquidOrderStatus(order, HyperliquidJson.ReadString(wrapper, "status") ?? string.Empty,
                HyperliquidJson.ReadInt64(wrapper, "statusTimestamp"));
    }

    // ---------- сделки ----------

    public async Task<IReadOnlyList<HyperliquidFill>> UserFillsAsync(string user, CancellationToken cancellationToken)
    {
        // Heaviest query, at weight 120. Fills are requested with aggregateByTime false and parsed
        // one by one by ParseFills.
        using var doc = await QueryAsync($"{{\"type\":\"userFills\",\"user\":\"{Address(user)}\",\"aggregateByTime\":false}}", 120, cancellationToken).ConfigureAwait(false);
        return ParseFills(doc.RootElement);
    }

    public async Task<IReadOnlyList<HyperliquidFill>> UserFillsByTimeAsync(
        string user, long startTime, long? endTime, CancellationToken cancellationToken)
    {
        // endTime is left out of the body when null. For example, 5000 appends ,"endTime":5000
        // after startTime.
        var end = endTime is { } e ? $",\"endTime\":{e}" : string.Empty;
        using var doc = await QueryAsync(
            $"{{\"type\":\"userFillsByTime\",\"user\":\"{Address(user)}\",\"startTime\":{startTime}{end},\"aggregateByTime\":false}}",
            120, cancellationToken).ConfigureAwait(false);
        return ParseFills(doc.RootElement);
    }

    // ---------- маржа, роль, агенты ----------

    public async Task<HyperliquidActiveAssetData?> ActiveAssetDataAsync(string user, string coin, CancellationToken cancellationToken)
    {
        // The coin is inserted exactly as given. Unlike the user address, it is not trimmed or
        // lowercased.
        using var doc = await QueryAsync($"{{\"type\":\"activeAssetData\",\"user\":\"{Address(user)}\",\"coin\":\"{coin}\"}}", 20, cancellationToken).ConfigureAwait(false);
        var root = doc.RootElement;
        // Without a leverage object there is no margin data, so the result is null.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("leverage", out var lev))
            return null;
        // IsCross is true unless the leverage type equals "isolated", ignoring case, so a missing
        // type counts as cross. MarkPx falls back to 0.
        return new HyperliquidActiveAssetData(
            Coin: coin,
            IsCross: !string.Equals(HyperliquidJson.ReadString(lev, "type"), "isolated", StringComparison.OrdinalIgnoreCase),
            Leverage: HyperliquidJson.ReadInt32(lev, "value"),
            MarkPx: HyperliquidJson.ReadDecimal(root, "markPx") ?? 0m);
    }

    public async Task<string> UserRoleAsync(string user, CancellationToken cancellationToken)
    {
        using var doc = await QueryAsync($"{{\"type\":\"userRole\",\"user\":\"{Address(user)}\"}}", 60, cancellationToken).ConfigureAwait(false);
        // Returns "missing" both when the reply is not an object and when it has no role field.
        return doc.RootElement.ValueKind == JsonValueKind.Object
            ? HyperliquidJson.ReadString(doc.RootElement, "role") ?? "missing"
            : "missing";
    }

    public async Task<IReadOnlyList<HyperliquidAgent>> ExtraAgentsAsync(string user, CancellationToken cancellationToken)
    {
        using var doc = await QueryAsync($"{{\"type\":\"extraAgents\",\"user\":\"{Address(user)}\"}}", 20, cancellationToken).ConfigureAwait(false);
        var agents = new List<HyperliquidAgent>();
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
            foreach (var a in doc.RootElement.EnumerateArray())
            {
                // Entries without an address are skipped. Kept addresses are lowercased so they
                // compare equal to addresses normalised by Address.
                var address = HyperliquidJson.ReadString(a, "address");
                if (address != null)
                    agents.Add(new HyperliquidAgent(
                        HyperliquidJson.ReadString(a, "name") ?? string.Empty,
                        address.ToLowerInvariant(),
                        HyperliquidJson.ReadInt64(a, "validUntil")));
            }
        return agents;
    }

    // ---------- разбор ----------

    public HyperliquidClearinghouseState ParseClearinghouseState(JsonElement root)
    {
        // Totals come from crossMarginSummary when it is present and otherwise from the root
        // itself. withdrawable and time are always read from the root.
        JsonElement summary = root.TryGetProperty("crossMarginSummary", out var cross) ? cross : root;
        var positions = new List<HyperliquidPerpPosition>();
        if (root.TryGetProperty("assetPositions", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var wrapper in list.EnumerateArray())
            {
                // Array items without a position object, or without a coin, are skipped silently.
                if (!wrapper.TryGetProperty("position", out var p)) continue;
                var coin = HyperliquidJson.ReadString(p, "coin");
                if (coin == null) continue;
                // Falls back to the raw coin name when the catalog snapshot does not know the
                // pair.
                var symbol = TrySymbol(coin) ?? coin;
                // The default JsonElement has ValueKind Undefined, so a missing leverage object
                // gives leverage 0 and isolated false.
                var lev = p.TryGetProperty("leverage", out var l) ? l : default;
                positions.Add(new HyperliquidPerpPosition(
                    symbol: symbol,
                    coin: coin,
                    entryPrice: HyperliquidJson.ReadDecimal(p, "entryPx") ?? 0m,
                    positionAmt: HyperliquidJson.ReadDecimal(p, "szi") ?? 0m,
                    unrealizedProfit: HyperliquidJson.ReadDecimal(p, "unrealizedPnl") ?? 0m,
                    leverage: lev.ValueKind == JsonValueKind.Object ? HyperliquidJson.ReadInt32(lev, "value") : 0,
                    isolated: lev.ValueKind == JsonValueKind.Object &&
                              string.Equals(HyperliquidJson.ReadString(lev, "type"), "isolated", StringComparison.OrdinalIgnoreCase),
                    liquidationPrice: HyperliquidJson.ReadDecimal(p, "liquidationPx") ?? 0m,
                    marginUsed: HyperliquidJson.ReadDecimal(p, "marginUsed") ?? 0m,
                    positionValue: HyperliquidJson.ReadDecimal(p, "positionValue") ?? 0m,
                    maxLeverage: HyperliquidJson.ReadInt32(p, "maxLeverage")));
            }

        // Any absent summary total becomes 0m, so an empty reply object yields a zeroed state with
        // no positions.
        return new HyperliquidClearinghouseState(
            AccountValue: HyperliquidJson.ReadDecimal(summary, "accountValue") ?? 0m,
            TotalMarginUsed: HyperliquidJson.ReadDecimal(summary, "totalMarginUsed") ?? 0m,
            TotalNtlPos: HyperliquidJson.ReadDecimal(summary, "totalNtlPos") ?? 0m,
            TotalRawUsd: HyperliquidJson.ReadDecimal(summary, "totalRawUsd") ?? 0m,
            Withdrawable: HyperliquidJson.ReadDecimal(root, "withdrawable") ?? 0m,
            Time: HyperliquidJson.ReadInt64(root, "time"),
            Positions: positions);
    }

    public static IReadOnlyList<HyperliquidSpotBalance> ParseSpotBalances(JsonElement root)
    {
        var list = new List<HyperliquidSpotBalance>();
        // Only an object root with an array under balances yields entries. Anything else gives an
        // empty list.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("balances", out var balances)
            && balances.ValueKind == JsonValueKind.Array)
            foreach (var b in balances.EnumerateArray())
            {
                var coin = HyperliquidJson.ReadString(b, "coin");
                if (coin == null) continue;
                list.Add(new HyperliquidSpotBalance(
                    Coin: coin,
                    Token: b.TryGetProperty("token", out var t) && t.TryGetInt32(out var n) ? n : null,
                    Total: HyperliquidJson.ReadDecimal(b, "total") ?? 0m,
                    Hold: HyperliquidJson.ReadDecimal(b, "hold") ?? 0m));
            }
        return list;
    }

    public static HyperliquidOpenOrder? ParseOrder(JsonElement o)
    {
        var coin = HyperliquidJson.ReadString(o, "coin");
        // Coin and an integer oid are required. For example, an oid given as a string fails
        // TryGetInt64 and the order is dropped.
        if (coin == null || !o.TryGetProperty("oid", out var oid) || !oid.TryGetInt64(out var id))
            return null;

        return new HyperliquidOpenOrder(
            Coin: coin,
            Oid: id,
            Cloid: HyperliquidJson.ReadString(o, "cloid"),
            Side: ParseSide(HyperliquidJson.ReadString(o, "side")),
            LimitPx: HyperliquidJson.ReadDecimal(o, "limitPx") ?? 0m,
            Sz: HyperliquidJson.ReadDecimal(o, "sz") ?? 0m,
            OrigSz: HyperliquidJson.ReadDecimal(o, "origSz") ?? 0m,
            Timestamp: HyperliquidJson.ReadInt64(o, "timestamp"),
            OrderType: HyperliquidJson.ReadString(o, "orderType") ?? string.Empty,
            Tif: HyperliquidJson.ReadString(o, "tif") ?? string.Empty,
            ReduceOnly: HyperliquidJson.ReadBool(o, "reduceOnly"),
            IsTrigger: HyperliquidJson.ReadBool(o, "isTrigger"),
            TriggerPx: HyperliquidJson.ReadDecimal(o, "triggerPx") ?? 0m,
            TriggerCondition: HyperliquidJson.ReadString(o, "triggerCondition") ?? string.Empty,
            IsPositionTpsl: HyperliquidJson.ReadBool(o, "isPositionTpsl"));
    }

    public static IReadOnlyList<HyperliquidFill> ParseFills(JsonElement root)
    {
        var list = new List<HyperliquidFill>();
        // A non-array root gives an empty list rather than an exception.
        if (root.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var f in root.EnumerateArray())
        {
            var fill = ParseFill(f);
            if (fill != null) list.Add(fill);
        }
        return list;
    }

    public static HyperliquidFill? ParseFill(JsonElement f)
    {
        var coin = HyperliquidJson.ReadString(f, "coin");
        // Coin and an integer tid are required, because tid is the trade identifier that
        // downstream callers deduplicate on.
        if (coin == null || !f.TryGetProperty("tid", out var tid) || !tid.TryGetInt64(out var tradeId))
            return null;

        // Oid falls back to whatever ReadInt64 returns for a missing field. FeeToken defaults to
        // "USDC" when absent.
        return new HyperliquidFill(
            Coin: coin,
            Px: HyperliquidJson.ReadDecimal(f, "px") ?? 0m,
            Sz: HyperliquidJson.ReadDecimal(f, "sz") ?? 0m,
            Side: ParseSide(HyperliquidJson.ReadString(f, "side")),
            Time: HyperliquidJson.ReadInt64(f, "time"),
            StartPosition: HyperliquidJson.ReadDecimal(f, "startPosition") ?? 0m,
            Dir: HyperliquidJson.ReadString(f, "dir") ?? string.Empty,
            ClosedPnl: HyperliquidJson.ReadDecimal(f, "closedPnl") ?? 0m,
            Oid: HyperliquidJson.ReadInt64(f, "oid"),
            Tid: tradeId,
            Cloid: HyperliquidJson.ReadString(f, "cloid"),
            Crossed: HyperliquidJson.ReadBool(f, "crossed"),
            Fee: HyperliquidJson.ReadDecimal(f, "fee") ?? 0m,
            FeeToken: HyperliquidJson.ReadString(f, "feeToken") ?? "USDC");
    }

    /// <summary>
    /// Only "B" maps to Buy. Any other value, including null or "A", becomes Sell.
    /// </summary>
    public static OrderSide ParseSide(string? side) => side == "B" ? OrderSide.Buy : OrderSide.Sell;

    /// <summary>
    /// Trims and lowercases the address, so "  0xAbC " is sent as "0xabc".
    /// </summary>
    private static string Address(string user) => user.Trim().ToLowerInvariant();

    /// <summary>
    /// The caller owns the returned JsonDocument and disposes it with using. Every query goes out
    /// at High priority with the weight its caller passes.
    /// </summary>
    private async Task<JsonDocument> QueryAsync(string requestJson, int weight, CancellationToken cancellationToken)
        => JsonDocument.Parse(await _client.PostAsync(requestJson, weight, HyperliquidRestPriority.High, cancellationToken)
            .ConfigureAwait(false));
}
