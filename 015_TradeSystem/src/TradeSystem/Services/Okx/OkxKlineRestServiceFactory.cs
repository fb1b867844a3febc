using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Okx;

/// <summary>
/// OKX REST K 线服务工厂，持有 Spot（SPOT）和 Swap（SWAP）两种服务，根据 exchangeId + marketType 路由。
/// The spot service may be absent (null): then Spot resolves to null.
/// </summary>
public sealed class OkxKlineRestServiceFactory : IKlineRestServiceFactory
{
    private readonly IKlineRestService? _spotService;
    private readonly IKlineRestService _swapService;

    public OkxKlineRestServiceFactory(IKlineRestService? spotService, IKlineRestService swapService)
    {
        _spotService = spotService;
        _swapService = swapService;
    }

    public IKlineRestService? GetService(string exchangeId, MarketType marketType)
    {
        // Case-insensitive exchange id match; any other exchange gets null.
        if (!string.Equals(exchangeId, ExchangeIds.Okx, StringComparison.OrdinalIgnoreCase))
            return null;

        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _swapService,
            _ => null
        };
    }
}
