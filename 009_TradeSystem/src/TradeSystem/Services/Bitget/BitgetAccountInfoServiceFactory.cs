using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bitget.Common;

namespace TradeSystem.Services.Bitget;

/// <summary>
/// Bitget account information: USDT futures only, as no spot account service exists.
/// </summary>
public sealed class BitgetAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    private readonly IAccountInfoService _futuresService;

    public BitgetAccountInfoServiceFactory(IAccountInfoService futuresService)
    {
        _futuresService = futuresService;
    }

    /// <summary>
    /// Returns null for any other exchange or for a market without a service.
    /// </summary>
    public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, BitgetConstants.ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return marketType switch
        {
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

        return [MarketType.Futures];
    }
}
