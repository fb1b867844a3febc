using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Returns the concrete <see cref="IKlineRestService"/> implementation matching a
/// caller-supplied exchange id and <see cref="MarketType"/>. Callers resolve a
/// platform exchange id and market type through this factory instead of depending
/// on a specific REST klines class.
/// </summary>
public sealed class KuCoinKlineRestServiceFactory : IKlineRestServiceFactory
{
    private readonly IKlineRestService _spotService;
    private readonly IKlineRestService _futuresService;

    /// <summary>
    /// Initializes a new instance with the per-market-type implementations.
    /// </summary>
    public KuCoinKlineRestServiceFactory(
        IKlineRestService spotService,
        IKlineRestService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <inheritdoc />
    public IKlineRestService? GetService(string exchangeId, MarketType marketType)
    {
        // Case-insensitive match on the exchange id; any other exchange returns null so a caller
        // can try other factories.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Market types other than Spot and Futures have no klines service here and return
        // null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
