/*
 * Loads the BingX perpetual swap contract list over REST and turns each tradeable entry into a
 * Futures Instrument. The response is walked with JsonDocument instead of being bound to a DTO. A
 * non-zero code or a missing data array gives an empty collection, while HTTP, parse and other
 * failures are logged and rethrown. Entries without a symbol or with a status other than 1 are
 * dropped, and the list is sorted by symbol before it is returned.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX.UsdtFutures.MarketData;

public sealed class BingXUsdtFuturesInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<BingXUsdtFuturesInstrumentService> _logger;

    public BingXUsdtFuturesInstrumentService(
        HttpClient httpClient,
        ILogger<BingXUsdtFuturesInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        // This is a relative path, so the HttpClient needs a BaseAddress, or GetAsync throws.
        const string path = "/openApi/swap/v2/quote/contracts";
        _logger.LogInformation("[Service] [BingX] [USDT-Futures] Loading contracts from {Url}", path);

        try
        {
            using var response = await _httpClient.GetAsync(path, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;

            // -1 is passed as the default, so an absent code cannot pass the code == 0 test and
            // the call lands in the empty-result branch.
            var code = Common.BingXRestParse.ReadInt(root, "code", -1);
            if (code != 0 || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [BingX] [USDT-Futures] Unexpected response. Code={Code}, Msg={Msg}",
                    code, Common.BingXRestParse.ReadString(root, "msg"));
                return Array.Empty<Instrument>();
            }

            var instruments = new List<Instrument>();
            foreach (var item in data.EnumerateArray())
            {
                var symbol = Common.BingXRestParse.ReadString(item, "symbol");
                if (string.IsNullOrEmpty(symbol))
                    continue;

                var status = Common.BingXRestParse.ReadInt(item, "status", 0);
                if (status != 1)
                    continue; // только торгуемые контракты

                // Missing precisions fall back to 2 decimals. contractSize is fixed at 1 for every
                // contract rather than read from the response.
                var pricePrecision = Common.BingXRestParse.ReadInt(item, "pricePrecision", 2);
                var quantityPrecision = Common.BingXRestParse.ReadInt(item, "quantityPrecision", 2);
                var baseAsset = Common.BingXRestParse.ReadString(item, "asset") ?? string.Empty;
                var quoteAsset = Common.BingXRestParse.ReadString(item, "currency") ?? "USDT";

                instruments.Add(new Instrument(
                    exchangeId: "BingX",
                    symbol: symbol,
                    marketType: MarketType.Futures,
                    pricePrecision: pricePrecision,
                    quantityPrecision: quantityPrecision,
                    baseAsset: baseAsset,
                    quoteAsset: quoteAsset,
                    contractSize: 1m));
            }

            // Ordinal comparison gives a culture-independent order, e.g. "BTC-USDT" sorts before
            // "ETH-USDT" and uppercase sorts before lowercase.
            instruments.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            _logger.LogInformation("[Service] [BingX] [USDT-Futures] Loaded {Count} contracts", instruments.Count);
            return instruments;
        }
        catch (Exception ex)
        {
            // Cancellation through the token also ends up here and is logged as an error before
            // being rethrown.
            _logger.LogError(ex, "[Service] [BingX] [USDT-Futures] Failed to load contracts");
            throw;
        }
    }
}
