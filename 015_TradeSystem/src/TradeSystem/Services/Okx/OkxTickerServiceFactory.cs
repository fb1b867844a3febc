/*
 * Returns one of two injected ticker services for the OKX exchange id, matched case-insensitively:
 * the spot service for MarketType.Spot and the swap service for MarketType.Futures. Any other
 * exchange or market type yields null.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Okx;

/// <summary>
/// OKX 行情服务工厂，持有 Spot（SPOT）和 Swap（SWAP）两种行情服务，
/// 根据 exchangeId + marketType 路由到对应实例。
/// </summary>
public sealed class OkxTickerServiceFactory : ITickerServiceFactory
{
    private readonly ITickerService _spotService;
    private readonly ITickerService _swapService;

    public OkxTickerServiceFactory(ITickerService spotService, ITickerService swapService)
    {
        _spotService = spotService;
        _swapService = swapService;
    }

    public ITickerService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, ExchangeIds.Okx, StringComparison.OrdinalIgnoreCase))
            return null;
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _swapService,
            _               => null
        };
    }

    public IReadOnlyList<string> GetSupportedExchanges() => new[] { ExchangeIds.Okx };

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // Lists the same two market types GetService resolves, so every type reported here maps to
        // a service.
        return string.Equals(exchangeId, ExchangeIds.Okx, StringComparison.OrdinalIgnoreCase)
            ? new[] { MarketType.Spot, MarketType.Futures }
            : Array.Empty<MarketType>();
    }
}
