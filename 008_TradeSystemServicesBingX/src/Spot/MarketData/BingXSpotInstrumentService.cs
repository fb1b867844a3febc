/*
 * Loads the BingX spot symbol list with an unsigned GET on the injected HttpClient, relative to
 * its base address, and turns each tradable entry into an Instrument. The JSON envelope is checked
 * first: a nonzero code or a missing data.symbols array is logged and yields an empty collection.
 * HTTP failures and parse errors are logged and rethrown. Entries must have status 1 and a
 * BASE-QUOTE symbol. Price and quantity decimals come from tickSize and stepSize via
 * BingXRestParse, and the list is sorted by symbol before it is returned.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.Spot.MarketData;

public sealed class BingXSpotInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<BingXSpotInstrumentService> _logger;

    public BingXSpotInstrumentService(HttpClient httpClient, ILogger<BingXSpotInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        const string url = "/openApi/spot/v1/common/symbols";
        _logger.LogInformation("[Service] [BingX] [Spot] Loading instruments from {Url}", url);

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            // A non-success status throws here and reaches the catch below, so callers get an
            // exception rather than an empty list.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The default of -1 makes a response without a code count as a failure.
            var code = BingXRestParse.ReadInt(root, "code", -1);
            if (code != 0 || !root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("symbols", out var symbolsEl) || symbolsEl.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [BingX] [Spot] Unexpected response. Code={Code}, Msg={Msg}",
                    code, BingXRestParse.ReadString(root, "msg"));
                return Array.Empty<Instrument>();
            }

            var result = new List<Instrument>();
            foreach (var item in symbolsEl.EnumerateArray())
            {
                var symbol = BingXRestParse.ReadString(item, "symbol");
                if (string.IsNullOrEmpty(symbol)) continue;
                // A missing status reads as 0, so only entries that explicitly report 1 are kept.
                if (BingXRestParse.ReadInt(item, "status", 0) != 1) continue;

                var dash = symbol.IndexOf('-');
                // Only the first dash splits the symbol. "BTC-USDT" gives dash 3, base "BTC" and
                // quote "USDT", while "BTCUSDT", "-USDT" and "BTC-" are dropped.
                if (dash <= 0 || dash == symbol.Length - 1) continue;
                var baseAsset = symbol[..dash];
                var quoteAsset = symbol[(dash + 1)..];

                // A missing tickSize or stepSize leaves the step null, which is passed to
                // PrecisionFromStepSize together with 2.
                var priceStep = item.TryGetProperty("tickSize", out var tick) ? BingXRestParse.NumericString(tick) : null;
                var qtyStep = item.TryGetProperty("stepSize", out var step) ? BingXRestParse.NumericString(step) : null;
                var priceDecimals = BingXRestParse.PrecisionFromStepSize(priceStep, 2);
                var quantityDecimals = BingXRestParse.PrecisionFromStepSize(qtyStep, 2);

                var minQty = BingXRestParse.PositiveDecimal(item, "minQty");
                var minNotional = BingXRestParse.PositiveDecimal(item, "minNotional");

                result.Add(new Instrument(
                    exchangeId: "BingX",
                    symbol: symbol,
                    marketType: MarketType.Spot,
                    pricePrecision: priceDecimals,
                    quantityPrecision: quantityDecimals,
                    baseAsset: baseAsset,
                    quoteAsset: quoteAsset));
            }

            // Ordinal comparison keeps the order independent of the current culture.
            result.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            _logger.LogInformation("[Service] [BingX] [Spot] Loaded {Count} instruments", result.Count);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [Spot] Failed to load instruments");
            // Rethrowing with a bare throw keeps the original stack trace for the caller.
            throw;
        }
    }
}
