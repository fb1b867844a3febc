using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Services.KuCoin;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Maps a ("KuCoin", <see cref="MarketType"/>) pair to the matching market
/// data stream service instance.
/// </summary>
public sealed class KuCoinMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
{
    private readonly IMarketDataStreamService _spotService;
    private readonly IMarketDataStreamService _futuresService;

    /// <summary>
    /// Creates the factory with the per-market-type services it dispatches.
    /// </summary>
    public KuCoinMarketDataStreamServiceFactory(
        IMarketDataStreamService spotService,
        IMarketDataStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Returns the market data stream service backing the KuCoin exchange.
    /// </summary>
    public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // Exchange ids match regardless of case; unknown ids return null so the caller decides how
        // to handle them.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Unhandled market types return null rather than falling back to the spot service.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }

    /// <summary>
    /// Lists the exchange identifiers supported by this factory.
    /// </summary>
    public IReadOnlyList<string> GetSupportedExchanges()
        => ["KuCoin"];

    /// <summary>
    /// Lists the market types supported for a given exchange identifier.
    /// </summary>
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // Same case-insensitive rule as GetService, keeping the reported support consistent with
        // lookups.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        // Must match the market types covered by the switch in GetService.
        return [MarketType.Spot, MarketType.Futures];
    }
}
