using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика AccountInfoService для BingX.
/// </summary>
public sealed class BingXAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    private readonly IAccountInfoService _spotService;
    private readonly IAccountInfoService _usdtFuturesService;

    public BingXAccountInfoServiceFactory(
        IAccountInfoService spotService,
        IAccountInfoService usdtFuturesService)
    {
        _spotService = spotService;
        _usdtFuturesService = usdtFuturesService;
    }

    /// <summary>
    /// The exchange id match ignores case, so "bingx" and "BINGX" both resolve. Any market type
    /// other than Spot or Futures gives null rather than an exception.
    /// </summary>
    public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
    {
        // A null or different exchange id returns null, so callers can probe several factories in
        // turn.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return null;

        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _usdtFuturesService,
            _ => null
        };
    }

    public IReadOnlyList<string> GetSupportedExchanges() => ["BingX"];

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<MarketType>();

        // This list must stay in step with the switch in GetService.
        return [MarketType.Spot, MarketType.Futures];
    }
}
