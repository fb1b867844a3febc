/*
 * Routes market-data stream requests to one of several factories by exchange id, using a
 * case-insensitive map built once in the constructor.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

public sealed class CompositeMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
{
    private readonly Dictionary<string, IMarketDataStreamServiceFactory> _serviceByExchange;

    public CompositeMarketDataStreamServiceFactory(IEnumerable<IMarketDataStreamServiceFactory> factories)
    {
        _serviceByExchange = new Dictionary<string, IMarketDataStreamServiceFactory>(StringComparer.OrdinalIgnoreCase);

        foreach (var factory in factories)
        {
            foreach (var exchangeId in factory.GetSupportedExchanges())
            {
                // TryAdd keeps the first claim: if two factories both list the same exchange, the
                // one enumerated first serves it and the later one is ignored.
                _serviceByExchange.TryAdd(exchangeId, factory);
            }
        }
    }

    public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // An unknown exchange yields null rather than an exception, and GetSupportedMarketTypes
        // returns an empty list in the same case.
        return _serviceByExchange.TryGetValue(exchangeId, out var factory) ? factory.GetService(exchangeId, marketType) : null;
    }

    public IReadOnlyList<string> GetSupportedExchanges()
    {
        return _serviceByExchange.Keys.ToList();
    }

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        return _serviceByExchange.TryGetValue(exchangeId, out var factory) ? factory.GetSupportedMarketTypes(exchangeId) : [];
    }
}
