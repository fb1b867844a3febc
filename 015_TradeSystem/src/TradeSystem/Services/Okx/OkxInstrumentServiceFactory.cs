using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Okx;

/// <summary>
/// OKX 交易工具服务工厂，持有 Spot（SPOT）和 Swap（SWAP）两种服务，根据 exchangeId + marketType 路由。
/// The spot service may be absent (null): then Spot resolves to null and is not listed as supported.
/// </summary>
public sealed class OkxInstrumentServiceFactory : IInstrumentServiceFactory
{
    private readonly IInstrumentService? _spotService;
    private readonly IInstrumentService _swapService;

    public OkxInstrumentServiceFactory(IInstrumentService? spotService, IInstrumentService swapService)
    {
        _spotService = spotService;
        _swapService = swapService;
    }

    public IInstrumentService? GetService(string exchangeId, MarketType marketType)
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

    public IReadOnlyList<string> GetSupportedExchanges() => new[] { ExchangeIds.Okx };

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // Kept in step with GetService: only the markets that have a service are listed.
        if (!string.Equals(exchangeId, ExchangeIds.Okx, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<MarketType>();
        return _spotService is null ? new[] { MarketType.Futures } : new[] { MarketType.Spot, MarketType.Futures };
    }
}
