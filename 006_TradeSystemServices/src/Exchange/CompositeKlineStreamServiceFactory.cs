/*
 * Combines several kline-stream service factories by asking each in the order received and
 * returning the first non-null service, or null when none serves the exchange and market type.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

/// <summary>
/// KlineStreamService 팩토리 Composite 구현.
/// 모든 등록된 팩토리를 호출하여 서비스를 찾습니다.
/// </summary>
public sealed class CompositeKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    private readonly IReadOnlyList<IKlineStreamServiceFactory> _factories;

    /// <summary>
    /// 새 인스턴스를 초기화합니다.
    /// </summary>
    public CompositeKlineStreamServiceFactory(IEnumerable<IKlineStreamServiceFactory> factories)
    {
        // Copied once so every lookup iterates the same factories.
        _factories = factories.ToList();
    }

    /// <inheritdoc />
    public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // Earlier factories take precedence when more than one can serve.
        foreach (IKlineStreamServiceFactory factory in _factories)
        {
            IKlineStreamService? service = factory.GetService(exchangeId, marketType);
            if (service is not null)
            {
                return service;
            }
        }

        return null;
    }
}
