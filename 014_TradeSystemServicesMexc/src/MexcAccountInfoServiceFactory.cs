/*
 * Routes account info lookups for one exchange id to one of two services chosen at construction,
 * one for spot and one for futures, and reports which markets are present.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc;

/// <summary>
/// Maps a ("mexc", <see cref="MarketType"/>) pair to the matching account info service instance.
/// A market whose service is not built is passed as null and resolves to null.
/// </summary>
public sealed class MexcAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    private readonly IAccountInfoService? _spotService;
    private readonly IAccountInfoService? _futuresService;

    public MexcAccountInfoServiceFactory(
        IAccountInfoService? spotService,
        IAccountInfoService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Any other exchange id, or a market type other than Spot and Futures, gives null; the id
    /// comparison ignores case.
    /// </summary>
    public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, ExchangeIds.Mexc, StringComparison.OrdinalIgnoreCase))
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
        => [ExchangeIds.Mexc];

    /// <summary>
    /// Lists only the markets whose service was given, Spot ahead of Futures; for example, only a
    /// futures service yields [Futures], and a different exchange id yields an empty list.
    /// </summary>
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (!string.Equals(exchangeId, ExchangeIds.Mexc, StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var marketTypes = new List<MarketType>(2);
        if (_spotService is not null) marketTypes.Add(MarketType.Spot);
        if (_futuresService is not null) marketTypes.Add(MarketType.Futures);
        return marketTypes;
    }
}
