using System.Collections.Generic;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Maps a ("KuCoin", <see cref="MarketType"/>) pair to the matching instrument
/// listing service instance.
/// </summary>
public sealed class KuCoinInstrumentServiceFactory : IInstrumentServiceFactory
{
    private readonly IInstrumentService _spotService;
    private readonly IInstrumentService _futuresService;

    /// <summary>
    /// Creates the factory with the per-market-type services it dispatches.
    /// </summary>
    public KuCoinInstrumentServiceFactory(
        IInstrumentService spotService,
        IInstrumentService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Returns the instrument listing service backing the KuCoin exchange.
    /// </summary>
    public IInstrumentService? GetService(string exchangeId, MarketType marketType)
    {
        // Case-insensitive id match; an unknown exchange id gives null, not an exception.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The futures service answers only for Futures; unlisted market types fall through to
        // null.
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
        // Keep this id check identical to the one in GetService so support queries and lookups
        // agree.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        // Must list exactly the market types the switch in GetService handles.
        return [MarketType.Spot, MarketType.Futures];
    }
}
