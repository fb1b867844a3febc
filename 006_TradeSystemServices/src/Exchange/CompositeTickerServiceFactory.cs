/*
 * Combines ticker factories that are queried in registration order: GetService returns the first
 * non-null service, while the supported exchanges and market types are unions with duplicates
 * removed.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

public sealed class CompositeTickerServiceFactory : ITickerServiceFactory
{
    private readonly IReadOnlyList<ITickerServiceFactory> _factories;

    public CompositeTickerServiceFactory(IEnumerable<ITickerServiceFactory> factories)
    {
        // The sequence is copied once, so each lookup walks a fixed list instead of enumerating
        // the injected sequence again.
        _factories = factories.ToList();
    }

    public ITickerService? GetService(string exchangeId, MarketType marketType)
    {
        foreach (var factory in _factories)
        {
            var service = factory.GetService(exchangeId, marketType);
            if (service != null)
            {
                return service;
            }
        }

        return null;
    }

    public IReadOnlyList<string> GetSupportedExchanges()
    {
        // Exchange ids are deduplicated ignoring case, so "X" from one factory and "x" from
        // another appear once; the order of the result follows the set, not the factories.
        var exchanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var factory in _factories)
        {
            foreach (var exchange in factory.GetSupportedExchanges())
            {
                exchanges.Add(exchange);
            }
        }

        return exchanges.ToList();
    }

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        var marketTypes = new HashSet<MarketType>();
        foreach (var factory in _factories)
        {
            foreach (var mt in factory.GetSupportedMarketTypes(exchangeId))
            {
                marketTypes.Add(mt);
            }
        }

        return marketTypes.ToList();
    }
}
