/*
 * Fetches the MEXC spot exchange-info list over the injected HttpClient and turns it into a sorted
 * collection of Instrument records. A symbol is kept only when it has a name, a status of "1" and
 * spot trading allowed. Precision and minNotional values are chosen from the symbol's precision
 * fields. Counts of kept symbols with and without a positive quote-asset precision are logged. A
 * reply without a symbol list yields an empty array, and any exception is logged and rethrown.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using App.Market.Models;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc.Spot.MarketData;

public sealed class MexcSpotInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MexcSpotInstrumentService> _logger;
    /// <summary>
    /// Relative path, so the injected HttpClient must have a BaseAddress pointing at the exchange
    /// host or GetAsync throws.
    /// </summary>
    private const string ExchangeInfoEndpoint = "/api/v3/exchangeInfo";

    public MexcSpotInstrumentService(HttpClient httpClient, ILogger<MexcSpotInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        var endpoint = ExchangeInfoEndpoint;
        _logger.LogInformation("Fetching instruments from MEXC: {Endpoint}", endpoint);
        
        try
        {
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            // A non-2xx status throws HttpRequestException, which reaches the catch below and is
            // rethrown.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var exchangeInfo = System.Text.Json.JsonSerializer.Deserialize<MexcExchangeInfoResponse>(content);
            
            // Covers both a null result and a payload without a symbol list. A present but empty
            // list passes here and ends as an empty sorted list.
            if (exchangeInfo?.Symbols == null)
            {
                _logger.LogWarning("No symbols found in exchange info response");
                return Array.Empty<Instrument>();
            }

            var instruments = new List<Instrument>();
            var totalSymbols = exchangeInfo.Symbols.Count;
            var withQuoteAssetPrecision = 0;
            var missingQuotePrecision = 0;

            foreach (var mexcSymbol in exchangeInfo.Symbols)
            {
                if (string.IsNullOrEmpty(mexcSymbol.Symbol))
                    continue;
                    
                // Only the exact status "1" counts as active. Ignoring case has no effect on a
                // digit.
                var isTradingActive = string.Equals(mexcSymbol.Status, "1", StringComparison.OrdinalIgnoreCase);
                if (!isTradingActive)
                    continue;
                    
                if (!mexcSymbol.IsSpotTradingAllowed)
                    continue;
                    
                // QuotePrecision wins when positive, otherwise QuoteAssetPrecision is used. For
                // example, 0 and 8 give 8, and if both are 0 the instrument gets 0.
                var quotePrecision = mexcSymbol.QuotePrecision > 0 
                    ? mexcSymbol.QuotePrecision 
                    : mexcSymbol.QuoteAssetPrecision;
                    
                var pricePrecision = mexcSymbol.BaseAssetPrecision;
                
                int? minNotional = null;
                // A positive QuoteAssetPrecision becomes minNotional and is counted. Zero or a
                // negative value leaves it null and logs one warning per symbol.
                if (mexcSymbol.QuoteAssetPrecision > 0)
                {
                    minNotional = mexcSymbol.QuoteAssetPrecision;
                    withQuoteAssetPrecision++;
                }
                else
                {
                    missingQuotePrecision++;
                    _logger.LogWarning("MEXC symbol {Symbol} missing minVol (quoteAssetPrecision)", mexcSymbol.Symbol);
                }

                // Arguments are positional up to the quote asset. Every spot entry gets
                // isPreLaunch false and contractSize 1, and the minNotional value goes into the
                // named quotePrecision parameter.
                var instrument = new Instrument(
                    MexcSpotConstants.ExchangeId,
                    mexcSymbol.Symbol,
                    MarketType.Spot,
                    quotePrecision,
                    pricePrecision,
                    mexcSymbol.BaseAsset,
                    mexcSymbol.QuoteAsset,
                    isPreLaunch: false,
                    contractSize: 1,
                    quotePrecision: minNotional
                );

                instruments.Add(instrument);
            }

            // Ordinal comparison gives an order that does not depend on the current culture.
            instruments.Sort((x, y) => string.Compare(x.Symbol.Value, y.Symbol.Value, StringComparison.Ordinal));
            
            _logger.LogInformation(
                "Fetched {Count} instruments from MEXC (total: {Total}, with minNotional: {WithMinNotional}, missing: {WithoutMinNotional})",
                instruments.Count, totalSymbols, withQuoteAssetPrecision, missingQuotePrecision);

            return instruments;
        }
        catch (Exception ex)
        {
            // A bare throw keeps the original stack trace, so callers still see HTTP, parse and
            // cancellation failures.
            _logger.LogError(ex, "Failed to fetch instruments from MEXC");
            throw;
        }
    }
}
