/*
 * Presents several closed-PnL service factories as one: GetService asks each factory in the order
 * received and returns the first non-null service, while GetAvailableServices joins every
 * factory's services into one list.
 */
using TradeSystem.Abstractions.Position;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

/// <summary>
/// ClosedPnl 서비스 팩토리 Composite 구현.
/// 등록된 팩토리들을 순회하며 서비스를 찾습니다.
/// </summary>
public sealed class CompositeClosedPnlServiceFactory : IClosedPnlServiceFactory
{
    private readonly IReadOnlyList<IClosedPnlServiceFactory> _factories;

    /// <summary>
    /// <see cref="CompositeClosedPnlServiceFactory"/>의 새 인스턴스를 초기화합니다.
    /// </summary>
    public CompositeClosedPnlServiceFactory(IEnumerable<IClosedPnlServiceFactory> factories)
    {
        // The injected sequence is copied into a list once, so later calls iterate a fixed set of
        // factories.
        _factories = factories.ToList();
    }

    /// <inheritdoc />
    public IClosedPnlService? GetService(MarketType marketType)
    {
        // Order decides precedence: if two factories can serve the same market type, the earlier
        // one wins.
        foreach (IClosedPnlServiceFactory factory in _factories)
        {
            IClosedPnlService? service = factory.GetService(marketType);
            if (service != null)
            {
                return service;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public IReadOnlyList<IClosedPnlService> GetAvailableServices()
    {
        List<IClosedPnlService> all = new List<IClosedPnlService>();

        foreach (IClosedPnlServiceFactory factory in _factories)
        {
            // Duplicates are kept, so a service returned by two factories appears twice.
            all.AddRange(factory.GetAvailableServices());
        }

        return all;
    }
}
