using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Returns the <see cref="IKlineStreamService"/> implementation matching a
/// caller-supplied exchange id and <see cref="MarketType"/>.
/// </summary>
public sealed class KuCoinKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    private readonly IKlineStreamService _spotService;
    private readonly IKlineStreamService _futuresService;

    /// <summary>
    /// Initializes a new instance with the per-market-type implementations.
    /// </summary>
    public KuCoinKlineStreamServiceFactory(
        IKlineStreamService spotService,
        IKlineStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <inheritdoc />
    public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // Ids are compared ignoring case; a non-matching id returns null instead of failing.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only the two handled market types return a stream service; the rest yield null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
