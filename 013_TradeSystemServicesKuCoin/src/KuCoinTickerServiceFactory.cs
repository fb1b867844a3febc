using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Returns the concrete <see cref="ITickerService"/> implementation matching a
/// caller-supplied exchange id and <see cref="MarketType"/>. Callers resolve a
/// platform exchange id and market type through this factory instead of depending
/// on a specific REST ticker service class.
/// </summary>
public sealed class KuCoinTickerServiceFactory : ITickerServiceFactory
{
    private readonly ITickerService _spotService;
    private readonly ITickerService _futuresService;

    /// <summary>
    /// Initializes a new instance with the per-market-type implementations.
    /// </summary>
    public KuCoinTickerServiceFactory(
        ITickerService spotService,
        ITickerService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <inheritdoc />
    public ITickerService? GetService(string exchangeId, MarketType marketType)
    {
        // Ignores case on the exchange id; other exchanges get null.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only Spot and Futures resolve; any other market type gives null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetSupportedExchanges()
        => ["KuCoin"];

    /// <inheritdoc />
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // Uses the same id rule as GetService so the supported list and lookups agree.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        return [MarketType.Spot, MarketType.Futures];
    }
}
