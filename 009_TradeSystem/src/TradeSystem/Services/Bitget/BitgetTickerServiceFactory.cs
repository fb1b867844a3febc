using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bitget.Common;

namespace TradeSystem.Services.Bitget;

/// <summary>
/// Bitget REST tickers for spot and USDT futures.
/// </summary>
public sealed class BitgetTickerServiceFactory : ITickerServiceFactory
{
    private readonly ITickerService _spotService;
    private readonly ITickerService _futuresService;

    public BitgetTickerServiceFactory(ITickerService spotService, ITickerService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Returns null for any other exchange or for a market without a service.
    /// </summary>
    public ITickerService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, BitgetConstants.ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }

    public IReadOnlyList<string> GetSupportedExchanges()
    {
        return [BitgetConstants.ExchangeId];
    }

    /// <summary>
    /// Lists exactly the market types that GetService serves.
    /// </summary>
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (!string.Equals(exchangeId, BitgetConstants.ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<MarketType>();
        }

        return [MarketType.Spot, MarketType.Futures];
    }
}
