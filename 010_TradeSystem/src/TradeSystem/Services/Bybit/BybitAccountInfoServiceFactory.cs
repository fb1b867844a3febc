/*
 * Maps an exchange id and market type to one injected account-info service. The id must equal
 * "Bybit" with case ignored, and only Futures returns the service; every other pair gives null.
 * The two discovery methods report that same single exchange and market type.
 */
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

public sealed class BybitAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    public const string ExchangeId = "Bybit";

    private readonly IAccountInfoService _futuresService;

    public BybitAccountInfoServiceFactory(IAccountInfoService futuresService)
    {
        _futuresService = futuresService;
    }

    public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
    {
        // The comparison is ordinal and ignores case, so "bybit" also matches, while a null
        // exchangeId compares unequal and gets null.
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (marketType != MarketType.Futures)
        {
            return null;
        }

        return _futuresService;
    }

    public IReadOnlyList<string> GetSupportedExchanges() => [ExchangeId];

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<MarketType>();
        }

        return [MarketType.Futures];
    }
}
