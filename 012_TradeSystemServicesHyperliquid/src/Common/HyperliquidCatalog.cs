/*
 * Keeps a cached snapshot of the Hyperliquid perp and spot markets. A snapshot is loaded by
 * posting a meta-and-contexts request through the info client and parsing the returned [meta,
 * ctxs] pair into market records. GetAsync returns a cached snapshot while it is younger than the
 * allowed age. Otherwise it takes that market's semaphore, checks the cache again, then loads and
 * stores a new snapshot. The _sync lock only guards quick reads and writes of the snapshot
 * dictionary, while each semaphore serializes the slow loads of one market. ResolveAsync and
 * TryResolve look symbols up in these snapshots.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>
/// Общий каталог рынков Hyperliquid (perp и spot) с ценами и фандингом: perp — из
/// <c>metaAndAssetCtxs</c>, spot — из <c>spotMetaAndAssetCtxs</c>. Снимок на каждый рынок
/// кэшируется; запрос с <c>maxAge</c> перечитывает каталог, если снимок старше. Одновременные
/// загрузки одного рынка сводятся к одной.
/// </summary>
public sealed class HyperliquidCatalog
{
    /// <summary>Возраст снимка, после которого запрос без явного maxAge перечитывает каталог.</summary>
    private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(1);

    /// <summary>Вес запросов meta/assetCtxs.</summary>
    private const int MetaWeight = 20;

    private readonly HyperliquidInfoClient _client;
    private readonly ILogger _logger;
    /// <summary>
    /// Read and written only under _sync, so Current and the store after a load never race on the
    /// dictionary.
    /// </summary>
    private readonly Dictionary<MarketType, HyperliquidMarketSnapshot> _snapshots = new();
    /// <summary>
    /// Only Spot and Futures have a gate. Any other MarketType value makes the indexer in GetAsync
    /// throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<MarketType, SemaphoreSlim> _loadLocks = new()
    {
        [MarketType.Spot] = new SemaphoreSlim(1, 1),
        [MarketType.Futures] = new SemaphoreSlim(1, 1),
    };
    private readonly object _sync = new();

    public HyperliquidCatalog(HyperliquidInfoClient client, ILogger<HyperliquidCatalog> logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>Метка рынка для логов: Spot или Perp.</summary>
    public static string Label(MarketType marketType) => marketType == MarketType.Spot ? "Spot" : "Perp";

    /// <summary>Последний загруженный снимок рынка или null, если каталог ещё не загружался.</summary>
    public HyperliquidMarketSnapshot? Current(MarketType marketType)
    {
        lock (_sync)
            return _snapshots.TryGetValue(marketType, out var snapshot) ? snapshot : null;
    }

    /// <summary>
    /// Снимок рынка не старше <paramref name="maxAge"/> (по умолчанию минута); иначе каталог
    /// загружается заново.
    /// </summary>
    public async Task<HyperliquidMarketSnapshot> GetAsync(MarketType marketType, CancellationToken cancellationToken, TimeSpan? maxAge = null)
    {
        // With the one-minute default, a snapshot loaded 40 s ago is returned as is, and one
        // loaded 70 s ago triggers a reload.
        var age = maxAge ?? DefaultMaxAge;
        var current = Current(marketType);
        if (current != null && DateTime.UtcNow - current.LoadedAtUtc <= age)
            return current;

        var gate = _loadLocks[marketType];
        // If this wait is cancelled, it throws before the try block, so Release is correctly never
        // called for a gate that was not acquired.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Пока ждали, снимок мог обновить другой запрос.
            current = Current(marketType);
            if (current != null && DateTime.UtcNow - current.LoadedAtUtc <= age)
                return current;

            // If loading throws, the previous snapshot stays in the dictionary, and the finally
            // block still frees the gate for the next caller.
            var snapshot = await LoadAsync(marketType, cancellationToken).ConfigureAwait(false);
            lock (_sync)
                _snapshots[marketType] = snapshot;
            return snapshot;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Рынок по символу (регистр не важен); null, если символа в каталоге нет.</summary>
    public async Task<HyperliquidMarket?> ResolveAsync(Symbol symbol, MarketType marketType, CancellationToken cancellationToken)
    {
        // A symbol missing from a fresh snapshot still goes through GetAsync, which only reloads
        // when stale. So an unknown symbol within a minute of the last load returns null without a
        // new request.
        var cached = TryResolve(symbol, marketType);
        if (cached != null)
            return cached;

        var snapshot = await GetAsync(marketType, cancellationToken).ConfigureAwait(false);
        return snapshot.BySymbol.TryGetValue(symbol.Value, out var market) ? market : null;
    }

    /// <summary>Рынок по символу из уже загруженного снимка, без запросов.</summary>
    public HyperliquidMarket? TryResolve(Symbol symbol, MarketType marketType)
        => Current(marketType)?.BySymbol.TryGetValue(symbol.Value, out var market) == true ? market : null;

    private async Task<HyperliquidMarketSnapshot> LoadAsync(MarketType marketType, CancellationToken cancellationToken)
    {
        var isSpot = marketType == MarketType.Spot;
        // The request body chooses the endpoint. Both kinds count MetaWeight (20) against the
        // client's shared per-minute weight budget at Normal priority.
        var request = isSpot ? "{\"type\":\"spotMetaAndAssetCtxs\"}" : "{\"type\":\"metaAndAssetCtxs\"}";
        var json = await _client.PostAsync(request, MetaWeight, HyperliquidRestPriority.Normal, cancellationToken)
            .ConfigureAwait(false);

        // Invalid JSON throws here, and a valid but unexpected shape throws FormatException just
        // below. Either way no snapshot is stored.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Ответ — пара [meta, assetCtxs]; контексты идут в порядке universe.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() < 2)
            throw new FormatException($"Hyperliquid {Label(marketType)}: неожиданный ответ каталога");

        var meta = root[0];
        var ctxs = root[1];
        var markets = isSpot ? ParseSpot(meta, ctxs) : ParsePerp(meta, ctxs);

        _logger.LogInformation("[Service] [Hyperliquid] [{MarketType}] Каталог загружен: {Count} рынков",
            Label(marketType), markets.Count);
        // The timestamp is taken after parsing, so the snapshot's age is counted from the end of
        // the load.
        return new HyperliquidMarketSnapshot(marketType, markets, DateTime.UtcNow);
    }

    /// <summary>
    /// In the perp universe, an asset's position is also its context position and its asset index.
    /// </summary>
    private static List<HyperliquidMarket> ParsePerp(JsonElement meta, JsonElement ctxs)
    {
        var markets = new List<HyperliquidMarket>();
        if (!meta.TryGetProperty("universe", out var universe) || universe.ValueKind != JsonValueKind.Array)
            return markets;

        var index = 0;
        foreach (var asset in universe.EnumerateArray())
        {
            // The index is taken before any skip, so a delisted asset at position 3 still makes
            // the next asset index 4 and pairs it with ctxs[4].
            var universeIndex = index++;
            var coin = HyperliquidJson.ReadString(asset, "name");
            // Делистингованные перпы остаются в universe (индексы не сдвигаются), но рынком не считаются.
            if (coin == null || HyperliquidJson.ReadBool(asset, "isDelisted"))
                continue;

            // A missing context comes back as a default element. The HyperliquidJson readers
            // return null for it, so prices, volume, funding and open interest become null rather
            // than throwing.
            var ctx = Ctx(ctxs, universeIndex);
            var szDecimals = HyperliquidJson.ReadInt32(asset, "szDecimals");
            // The price precision uses the mid price when present and falls back to the mark
            // price.
            var mid = HyperliquidJson.ReadDecimal(ctx, "midPx");
            var mark = HyperliquidJson.ReadDecimal(ctx, "markPx");
            markets.Add(new HyperliquidMarket(
                HyperliquidSymbols.Build(coin, HyperliquidExchange.QuoteAsset),
                coin,
                MarketType.Futures,
                coin,
                HyperliquidExchange.QuoteAsset,
                szDecimals,
                HyperliquidSymbols.PricePrecision(szDecimals, HyperliquidExchange.PerpMaxPriceDecimals, mid ?? mark),
                universeIndex,
                mark,
                mid,
                HyperliquidJson.ReadDecimal(ctx, "prevDayPx"),
                HyperliquidJson.ReadDecimal(ctx, "dayNtlVlm"),
                HyperliquidJson.ReadDecimal(ctx, "funding"),
                HyperliquidJson.ReadDecimal(ctx, "openInterest"),
                HyperliquidJson.ReadInt32(asset, "maxLeverage")));
        }

        return markets;
    }

    /// <summary>
    /// Spot pairs refer to tokens by index, so the token list is turned into an index-to-(name,
    /// size decimals) map before the universe is read.
    /// </summary>
    private static List<HyperliquidMarket> ParseSpot(JsonElement meta, JsonElement ctxs)
    {
        var markets = new List<HyperliquidMarket>();
        if (!meta.TryGetProperty("universe", out var universe) || universe.ValueKind != JsonValueKind.Array)
            return markets;

        // Токены по их индексу: имя и точность размера.
        var tokens = new Dictionary<int, (string Name, int SzDecimals)>();
        if (meta.TryGetProperty("tokens", out var tokenList) && tokenList.ValueKind == JsonValueKind.Array)
        {
            var position = 0;
            foreach (var token in tokenList.EnumerateArray())
            {
                // A token without an "index" field gets its position in the list; the third such
                // token gets 2.
                var tokenIndex = HyperliquidJson.ReadInt32(token, "index", position++);
                var name = HyperliquidJson.ReadString(token, "name");
                if (name != null)
                    tokens[tokenIndex] = (name, HyperliquidJson.ReadInt32(token, "szDecimals"));
            }
        }

        // Contexts are paired with universe entries by position. The pair's own "index" field
        // (defaulting to that position) is kept as the market's index.
        var ctxPosition = 0;
        foreach (var pair in universe.EnumerateArray())
        {
            var ctx = Ctx(ctxs, ctxPosition);
            var universeIndex = HyperliquidJson.ReadInt32(pair, "index", ctxPosition);
            ctxPosition++;

            // Монета пары в потоках и запросах — её имя: "PURR/USDC" или "@<index>".
            var coin = HyperliquidJson.ReadString(pair, "name");
            // A pair is skipped if it has no name, has fewer than two token indices, or either
            // index is absent from the token map. For tokens [5, 0], both 5 and 0 must have been
            // listed.
            if (coin == null || !pair.TryGetProperty("tokens", out var pairTokens)
                || pairTokens.ValueKind != JsonValueKind.Array || pairTokens.GetArrayLength() < 2
                || !pairTokens[0].TryGetInt32(out var baseIndex) || !pairTokens[1].TryGetInt32(out var quoteIndex)
                || !tokens.TryGetValue(baseIndex, out var baseToken) || !tokens.TryGetValue(quoteIndex, out var quoteToken))
                continue;

            var mid = HyperliquidJson.ReadDecimal(ctx, "midPx");
            var mark = HyperliquidJson.ReadDecimal(ctx, "markPx");
            // Spot markets carry no funding, open interest or maximum leverage, hence the two
            // trailing nulls.
            markets.Add(new HyperliquidMarket(
                HyperliquidSymbols.Build(baseToken.Name, quoteToken.Name),
                coin,
                MarketType.Spot,
                baseToken.Name,
                quoteToken.Name,
                baseToken.SzDecimals,
                HyperliquidSymbols.PricePrecision(baseToken.SzDecimals, HyperliquidExchange.SpotMaxPriceDecimals, mid ?? mark),
                universeIndex,
                mark,
                mid,
                HyperliquidJson.ReadDecimal(ctx, "prevDayPx"),
                HyperliquidJson.ReadDecimal(ctx, "dayNtlVlm"),
                null,
                null));
        }

        return markets;
    }

    /// <summary>
    /// The bounds check keeps a short or non-array context list from throwing; the default element
    /// it returns has ValueKind Undefined.
    /// </summary>
    private static JsonElement Ctx(JsonElement ctxs, int index)
        => ctxs.ValueKind == JsonValueKind.Array && index < ctxs.GetArrayLength() ? ctxs[index] : default;
}
