using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Returns the <see cref="ITickerStreamService"/> implementation matching a
/// caller-supplied exchange id and <see cref="MarketType"/>. Callers resolve a
/// platform exchange id and market type through this factory instead of
/// depending on a specific stream service class.
/// </summary>
public sealed class KuCoinTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    private readonly ITickerStreamService _spotService;
    private readonly ITickerStreamService _futuresService;

    /// <summary>
    /// Initializes a new instance with the per-market-type implementations.
    /// </summary>
    public KuCoinTickerStreamServiceFactory(
        ITickerStreamService spotService,
        ITickerStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <inheritdoc />
    public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // Case-insensitive id check; a different exchange returns null.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Market types beyond the two listed return null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
