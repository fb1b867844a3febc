/*
 * Routes instrument-service requests to the factory that owns an exchange ID. The constructor maps
 * each exchange ID a factory reports to that factory, and GetService and GetSupportedMarketTypes
 * look up the ID and forward the call unchanged.
 */
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

/// <summary>
/// 거래소별 IInstrumentServiceFactory를 위임하는 Composite 팩토리.
/// 거래소 ID에 따라 적절한 서비스 팩토리로 위임합니다.
/// </summary>
public sealed class CompositeInstrumentServiceFactory : IInstrumentServiceFactory
{
    private readonly Dictionary<string, IInstrumentServiceFactory> _factoryMap;

    /// <summary>
    /// <see cref="CompositeInstrumentServiceFactory"/>의 새 인스턴스를 초기화합니다.
    /// </summary>
    public CompositeInstrumentServiceFactory(IEnumerable<IInstrumentServiceFactory> factories)
    {
        // Ordinal case-insensitive keys mean "ABC" and "abc" reach the same factory; a null ID
        // makes the lookups throw.
        _factoryMap = new Dictionary<string, IInstrumentServiceFactory>(StringComparer.OrdinalIgnoreCase);

        foreach (IInstrumentServiceFactory factory in factories)
        {
            IReadOnlyList<string> exchangeIds = factory.GetSupportedExchanges();
            foreach (string exchangeId in exchangeIds)
            {
                // TryAdd keeps the first factory that claims an ID and ignores later claims, so
                // registration order decides ownership.
                _factoryMap.TryAdd(exchangeId, factory);
            }
        }
    }

    /// <inheritdoc />
    public IInstrumentService? GetService(
        string exchangeId,
        MarketType marketType)
    {
        if (_factoryMap.TryGetValue(exchangeId, out IInstrumentServiceFactory? factory))
        {
            return factory.GetService(exchangeId, marketType);
        }

        // Unknown exchange IDs give null rather than an exception.
        return null;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetSupportedExchanges()
    {
        // Returns a fresh list of the mapped IDs.
        return _factoryMap.Keys.ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (_factoryMap.TryGetValue(exchangeId, out IInstrumentServiceFactory? factory))
        {
            return factory.GetSupportedMarketTypes(exchangeId);
        }

        // Unknown IDs give an empty list.
        return [];
    }
}
