/*
 * Loads the USDT futures contract list over HTTP, keeps only usable contracts, turns them into
 * Instrument records sorted by symbol and caches them for one minute. GetInstruments checks the
 * cache first. On a miss it parses the response envelope with KuCoinJson and filters each row with
 * IsUsdtPerpetual, an Open trading status and non-empty currencies. It then stores the list and
 * its load time and seeds the optional contract size cache. HTTP and parse failures are logged and
 * rethrown; an unexpected envelope yields an empty, uncached result.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Services.KuCoin;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.UsdtFutures.MarketData;

/// <summary>
/// KuCoin USDT-margined perpetual contract list, loaded from
/// <c>GET /api/ua/v2/market/instrument?tradeType=FUTURES</c>. Only open contracts with a base
/// and quote currency are kept. The contract multiplier (<c>unitSize</c>) becomes the contract
/// size. Pre-market contracts are flagged
/// from <c>marketStage</c>. Results are cached for a minute and seed the contract size cache.
/// </summary>
public sealed class KuCoinUsdtFuturesInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<KuCoinUsdtFuturesInstrumentService> _logger;
    /// <summary>
    /// Optional; when null, the loaded contract sizes are not seeded anywhere.
    /// </summary>
    private readonly KuCoinContractSizeCache? _contractSizes;
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(1);
    private IReadOnlyCollection<Instrument>? _cached;
    /// <summary>
    /// MinValue keeps the age check failing until a successful load sets a real timestamp.
    /// </summary>
    private DateTime _cachedAtUtc = DateTime.MinValue;

    /// <summary>
    /// Initializes a new instance with its HTTP client, logger and optional contract size cache.
    /// </summary>
    public KuCoinUsdtFuturesInstrumentService(
        HttpClient httpClient,
        ILogger<KuCoinUsdtFuturesInstrumentService> logger,
        KuCoinContractSizeCache? contractSizes = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        _contractSizes = contractSizes;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        // The field is read once into a local so that the null check and the returned value refer
        // to the same list.
        var cached = _cached;
        // Example: a list loaded at t=0 s is reused up to t=59.9 s; at t=60 s the difference
        // equals CacheLifetime and the contracts are reloaded.
        if (cached is not null && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
        {
            return cached;
        }

        const string path = "/api/ua/v2/market/instrument?tradeType=FUTURES";
        _logger.LogInformation("[Service] [KuCoin] [USDT-Futures] Loading contracts from {Url}", path);

        try
        {
            using var response = await _httpClient.GetAsync(path, cancellationToken);
            // A non-success status throws here, so it reaches the catch block below and is logged
            // and rethrown.
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(body);
            if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out var error) ||
                !KuCoinJson.TryGetList(data, out var items))
            {
                // The body preview is cut to 200 characters, and the empty result is not cached,
                // so the next call retries the request.
                _logger.LogWarning("[Service] [KuCoin] [USDT-Futures] Unexpected response ({Error}): {Preview}",
                    error, body.Length <= 200 ? body : body[..200]);
                return Array.Empty<Instrument>();
            }

            List<Instrument> list = new();
            foreach (var contract in items.EnumerateArray())
            {
                var exchangeSymbol = KuCoinJson.ReadString(contract, "symbol");
                // Rows without a symbol, rows that are not USDT perpetuals and rows whose
                // tradingStatus is not Open (case-insensitive) are dropped.
                if (string.IsNullOrEmpty(exchangeSymbol) ||
                    !IsUsdtPerpetual(contract) ||
                    !string.Equals(KuCoinJson.ReadString(contract, "tradingStatus"), "Open", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var rawBase = KuCoinJson.ReadString(contract, "baseCurrency") ?? string.Empty;
                var quoteAsset = KuCoinJson.ReadString(contract, "quoteCurrency") ?? string.Empty;
                // A contract needs both currencies to build its asset pair; a row missing either
                // is skipped.
                if (rawBase.Length == 0 || quoteAsset.Length == 0)
                {
                    continue;
                }

                var pricePrecision = KuCoinJson.PrecisionFromStepSize(KuCoinJson.ReadString(contract, "tickSize"), 2);
                var quantityPrecision = KuCoinJson.PrecisionFromStepSize(KuCoinJson.ReadString(contract, "lotSize"), 0);
                // When PositiveDecimal yields null for unitSize, the contract size falls back to
                // 1.
                var multiplier = KuCoinJson.PositiveDecimal(contract, "unitSize") ?? 1m;
                var isPreMarket = string.Equals(
                    KuCoinJson.ReadString(contract, "marketStage"),
                    "PRE_MARKET",
                    StringComparison.OrdinalIgnoreCase);
                list.Add(new Instrument(
                    exchangeId: "KuCoin",
                    symbol: exchangeSymbol,
                    marketType: MarketType.Futures,
                    pricePrecision: pricePrecision,
                    quantityPrecision: quantityPrecision,
                    baseAsset: KuCoinSymbols.NormalizeBaseAsset(rawBase),
                    quoteAsset: quoteAsset,
                    isPreLaunch: isPreMarket,
                    contractSize: multiplier));
            }

            // An ordinal sort gives the same symbol order regardless of the current culture.
            list.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            _logger.LogInformation("[Service] [KuCoin] [USDT-Futures] Loaded {Count} contracts", list.Count);
            // The cache and its timestamp are only updated after every row has been processed
            // without error.
            _cached = list;
            _cachedAtUtc = DateTime.UtcNow;
            // Sizes are seeded under the plain symbol string, matching the Symbol.Value used for
            // sorting.
            _contractSizes?.SeedAll(list.Select(i => new KeyValuePair<string, decimal>(i.Symbol.Value, i.ContractSize)));
            return list;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [USDT-Futures] Failed to load contracts");
            // Rethrowing keeps the original stack trace, and the previously cached list stays in
            // place.
            throw;
        }
    }

    /// <summary>
    /// Whether a contract row is a USDT-settled, USDT-quoted, non-inverse contract of type 0.
    /// </summary>
    public static bool IsUsdtPerpetual(JsonElement contract)
    {
        // All four checks must pass; contractType is compared case-sensitively against the exact
        // string "0".
        var settlement = KuCoinJson.ReadString(contract, "settlementCurrency");
        var quote = KuCoinJson.ReadString(contract, "quoteCurrency");
        var type = KuCoinJson.ReadString(contract, "contractType");
        var isInverse = KuCoinJson.ReadBool(contract, "isInverse");
        return string.Equals(settlement, "USDT", StringComparison.OrdinalIgnoreCase)
               && string.Equals(quote, "USDT", StringComparison.OrdinalIgnoreCase)
               && string.Equals(type, "0", StringComparison.Ordinal)
               && !isInverse;
    }
}
