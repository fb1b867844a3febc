using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bitget.Common;

namespace TradeSystem.Services.Bitget;

/// <summary>
/// Bitget market data streams (trades, order book, klines): USDT futures only, as no spot stream service exists.
/// The service is created on first use.
/// </summary>
public sealed class BitgetMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
{
    private readonly Lazy<IMarketDataStreamService> _futuresService;

    public BitgetMarketDataStreamServiceFactory(Lazy<IMarketDataStreamService> futuresService)
    {
        _futuresService = futuresService;
    }

    /// <summary>
    /// Returns null for any other exchange or for a market without a service.
    /// </summary>
    public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, BitgetConstants.ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return marketType switch
        {
            MarketType.Futures => _futuresService.Value,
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

        return [MarketType.Futures];
    }
}
