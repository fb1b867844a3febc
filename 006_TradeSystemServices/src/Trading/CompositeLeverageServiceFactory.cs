/*
 * Keeps leverage services in registration order and returns the first whose exchange id matches,
 * ignoring case, and whose market type matches exactly, or null when none matches.
 */
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Trading;

/// <summary>
/// 组合杠杆服务工厂：将多个交易所的ILeverageService注册到同一个工厂中。
/// 根据exchangeId+marketType路由到对应的杠杆服务。
/// </summary>
public sealed class CompositeLeverageServiceFactory : ILeverageServiceFactory
{
    private readonly List<ILeverageService> _services = new();

    public void Register(ILeverageService service) => _services.Add(service);

    public ILeverageService? GetService(string exchangeId, MarketType marketType)
    {
        foreach (var svc in _services)
        {
            // When two services share an exchange and market type, the earlier registration always
            // wins and the later one is never reached.
            if (string.Equals(svc.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase)
                && svc.MarketType == marketType)
                return svc;
        }
        return null;
    }
}
