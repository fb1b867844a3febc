/*
 * Builds the instrument list for one market type by reading a snapshot from the shared catalog and
 * turning each market entry into an Instrument tagged with the fixed exchange id "Hyperliquid".
 * Precision and size decimals come from the catalog entry, and the other constructor arguments are
 * constants. Failures are logged with the market label and rethrown.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData;

/// <summary>
/// Инструменты Hyperliquid из <see cref="HyperliquidCatalog"/>. Per-market.
/// </summary>
public sealed class HyperliquidInstrumentService : IInstrumentService
{
    /// <summary>
    /// Each GetInstruments call asks the catalog for a snapshot through GetAsync; this class keeps
    /// no list of its own.
    /// </summary>
    private readonly HyperliquidCatalog _catalog;
    private readonly MarketType _marketType;
    private readonly ILogger _logger;

    public HyperliquidInstrumentService(HyperliquidCatalog catalog, MarketType marketType, ILogger logger)
    {
        _catalog = catalog;
        _marketType = marketType;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = await _catalog.GetAsync(_marketType, cancellationToken).ConfigureAwait(false);

            // Capacity is preset to the market count because every market becomes exactly one
            // Instrument, with none filtered out.
            var instruments = new List<Instrument>(snapshot.Markets.Count);
            foreach (HyperliquidMarket market in snapshot.Markets)
            {
                instruments.Add(new Instrument(
                    "Hyperliquid",
                    new Symbol(market.Symbol),
                    _marketType,
                    market.PricePrecision,
                    market.SzDecimals,
                    market.BaseAsset,
                    market.QuoteAsset,
                    false,
                    1m,
                    null));
            }

            return instruments;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Hyperliquid] [{MarketType}] Failed to get instruments", HyperliquidCatalog.Label(_marketType));
            throw;
        }
    }
}
