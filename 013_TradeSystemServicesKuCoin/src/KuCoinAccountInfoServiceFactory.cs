using System.Collections.Generic;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Maps a ("KuCoin", <see cref="MarketType"/>) pair to the matching account
/// info service instance.
/// </summary>
public sealed class KuCoinAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    private readonly IAccountInfoService _spotService;
    private readonly IAccountInfoService _usdtFuturesService;

    /// <summary>
    /// Creates the factory with the per-market-type services it dispatches.
    /// </summary>
    public KuCoinAccountInfoServiceFactory(
        IAccountInfoService spotService,
        IAccountInfoService usdtFuturesService)
    {
        _spotService = spotService;
        _usdtFuturesService = usdtFuturesService;
    }

    /// <summary>
    /// Returns the account info service backing the KuCoin exchange.
    /// </summary>
    public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange id match ignores case, so "kucoin" and "KUCOIN" both resolve; any other id
        // yields null rather than throwing.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only Spot and Futures map to a service; every other market type returns null, so
        // callers must handle a missing service.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _usdtFuturesService,
            _ => null
        };
    }

    /// <summary>
    /// Lists the exchange identifiers supported by this factory.
    /// </summary>
    public IReadOnlyList<string> GetSupportedExchanges()
        => ["KuCoin"];

    /// <summary>
    /// Lists the market types supported for a given exchange identifier.
    /// </summary>
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // Uses the same case-insensitive id rule as GetService, so the two methods agree on what
        // is supported.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        // This list must stay in step with the arms of the switch in GetService.
        return [MarketType.Spot, MarketType.Futures];
    }
}
