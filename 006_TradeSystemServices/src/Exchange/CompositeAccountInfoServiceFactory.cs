using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

/// <summary>
/// 거래소별 IAccountInfoServiceFactory를 위임하는 Composite 팩토리.
/// 거래소 ID에 따라 적절한 서비스 팩토리로 위임합니다.
/// </summary>
public sealed class CompositeAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    private readonly Dictionary<string, IAccountInfoServiceFactory> _factoryMap;

    /// <summary>
    /// <see cref="CompositeAccountInfoServiceFactory"/>의 새 인스턴스를 초기화합니다.
    /// </summary>
    /// <param name="factories">등록된 개별 거래소별 팩토리 목록.</param>
    public CompositeAccountInfoServiceFactory(IEnumerable<IAccountInfoServiceFactory> factories)
    {
        // Exchange IDs are matched case-insensitively, so "binance" and "BINANCE" resolve to the
        // same factory.
        _factoryMap = new Dictionary<string, IAccountInfoServiceFactory>(StringComparer.OrdinalIgnoreCase);

        foreach (IAccountInfoServiceFactory factory in factories)
        {
            // 각 팩토리가 담당하는 거래소 ID를 키로 팩토리를 매핑
            IReadOnlyList<string> exchangeIds = factory.GetSupportedExchanges();
            foreach (string exchangeId in exchangeIds)
            {
                // TryAdd keeps the first factory registered for an ID. A later factory that claims
                // the same exchange is ignored for it.
                _factoryMap.TryAdd(exchangeId, factory);
            }
        }
    }

    /// <inheritdoc />
    public IAccountInfoService? GetService(
        string exchangeId,
        MarketType marketType)
    {
        // An exchange no factory claimed returns null, not an exception.
        if (_factoryMap.TryGetValue(exchangeId, out IAccountInfoServiceFactory? factory))
        {
            return factory.GetService(exchangeId, marketType);
        }

        return null;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetSupportedExchanges()
    {
        // Returns a snapshot copy of the keys, with case as the first factory reported it.
        return _factoryMap.Keys.ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (_factoryMap.TryGetValue(exchangeId, out IAccountInfoServiceFactory? factory))
        {
            return factory.GetSupportedMarketTypes(exchangeId);
        }

        // An unknown exchange yields an empty list.
        return [];
    }
}
