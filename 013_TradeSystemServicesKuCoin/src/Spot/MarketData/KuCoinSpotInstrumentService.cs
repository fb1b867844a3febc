/*
 * Fetches the KuCoin spot instrument list over HTTP, turns each tradable entry into an Instrument
 * and keeps the result in memory for one minute. GetInstruments returns the cached list while it
 * is fresh, and otherwise requests, parses, filters and sorts a new one. Only a successful parse
 * replaces the cache. An unexpected response shape returns an empty array without caching it, so
 * the next call retries. Transport and parse errors are logged and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Spot.MarketData;

/// <summary>
/// Instrument specifications from the UTA v2 market-data endpoint, cached for one minute.
/// </summary>
public sealed class KuCoinSpotInstrumentService : IInstrumentService
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(1);

    private readonly HttpClient _httpClient;
    private readonly ILogger<KuCoinSpotInstrumentService> _logger;

    private IReadOnlyCollection<Instrument> _cached;
    private DateTime _cachedAtUtc = DateTime.MinValue;

    public KuCoinSpotInstrumentService(HttpClient httpClient, ILogger<KuCoinSpotInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        // The field is copied into a local so that the reference that is checked is the same one
        // that is returned.
        var cached = _cached;
        // Before the first load the cache is null and the timestamp is DateTime.MinValue, so the
        // first call always fetches. The comparison is strict: a list loaded at time t is served
        // up to t+59.999s, and a call at exactly t+60s reloads.
        if (cached != null && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
        {
            return cached;
        }

        _logger.LogInformation("[Service] [KuCoin] [Spot] Loading instruments from {Url}", "/api/ua/v2/market/instrument?tradeType=SPOT");

        try
        {
            using var response = await _httpClient.GetAsync("/api/ua/v2/market/instrument?tradeType=SPOT", cancellationToken);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var document = JsonDocument.Parse(json);

            if (!KuCoinJson.TryGetData(document.RootElement, out var data, out var error) ||
                !KuCoinJson.TryGetList(data, out var items))
            {
                // Only the first 200 characters of the body are logged, so a large unexpected
                // payload stays out of the log.
                _logger.LogWarning("[Service] [KuCoin] [Spot] Unexpected response ({Error}): {Preview}",
                    error, json.Length > 200 ? json.Substring(0, 200) : json);
                return Array.Empty<Instrument>();
            }

            var instruments = new List<Instrument>();
            foreach (var item in items.EnumerateArray())
            {
                var symbol = KuCoinJson.ReadString(item, "symbol");
                // Entries with no symbol, or whose tradingStatus is not "TradingEnabled" (compared
                // ignoring case), are dropped.
                if (string.IsNullOrEmpty(symbol) || !string.Equals(KuCoinJson.ReadString(item, "tradingStatus"), "TradingEnabled", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var baseCurrency = KuCoinJson.ReadString(item, "baseCurrency") ?? string.Empty;
                var quoteCurrency = KuCoinJson.ReadString(item, "quoteCurrency") ?? string.Empty;
                // If either currency field is missing or empty, both are replaced by a split of
                // the symbol. If the split fails the entry is skipped rather than added with a
                // blank currency.
                if (baseCurrency.Length == 0 || quoteCurrency.Length == 0)
                {
                    if (!KuCoinSymbols.TrySplitSpot(symbol, out baseCurrency, out quoteCurrency))
                    {
                        continue;
                    }
                }

                var pricePrecision = KuCoinJson.PrecisionFromStepSize(KuCoinJson.ReadString(item, "tickSize"), 2);
                var volumePrecision = KuCoinJson.PrecisionFromStepSize(KuCoinJson.ReadString(item, "baseOrderStep"), 2);
                // The quote precision stays null when quoteOrderStep is absent or empty, unlike
                // the price and volume precisions, which are always computed.
                var quotePrecision = KuCoinJson.ReadString(item, "quoteOrderStep") is { Length: > 0 } quoteStep
                    ? KuCoinJson.PrecisionFromStepSize(quoteStep, 2)
                    : (int?)null;

                instruments.Add(new Instrument(
                    "KuCoin",
                    symbol,
                    MarketType.Spot,
                    pricePrecision,
                    volumePrecision,
                    baseCurrency,
                    quoteCurrency,
                    false,
                    1,
                    quotePrecision));
            }

            // An ordinal sort gives a stable, culture-independent order across loads.
            instruments.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            _logger.LogInformation("[Service] [KuCoin] [Spot] Loaded {Count} instruments", instruments.Count);
            // The same list instance is cached and returned, and the timestamp is set only after a
            // successful parse.
            _cached = instruments;
            _cachedAtUtc = DateTime.UtcNow;
            return instruments;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [Spot] Failed to load instruments");
            // A bare throw keeps the original stack trace, and the cache is left untouched, so the
            // next call tries again.
            throw;
        }
    }
}
