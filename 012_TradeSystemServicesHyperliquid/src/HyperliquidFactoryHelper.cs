using TradeSystem.Core.Common;

namespace TradeSystem.Services.Hyperliquid;

/// <summary>
/// Shared dispatch helper for the Hyperliquid feature factories. Hyperliquid consolidates spot and
/// perp trading into a single venue with separate service set per market type — every Hyperliquid
/// factory holds a spot instance plus a perp instance and routes by <see cref="MarketType"/>.
/// </summary>
internal static class HyperliquidFactoryHelper
{
    /// <summary>
    /// Whether the given <paramref name="exchangeId"/> names the Hyperliquid feature.
    /// </summary>
    public static bool IsHyperliquid(string exchangeId) =>
        string.Equals(exchangeId, HyperliquidExchange.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the service instance appropriate for the given (Hyperliquid, marketType) pair,
    /// or <see langword="null"/> if the exchange is not Hyperliquid or the marketType isn't supported.
    /// </summary>
    public static T? Pick<T>(string exchangeId, MarketType marketType, T spot, T futures)
        where T : class =>
        IsHyperliquid(exchangeId)
            ? marketType switch
            {
                // Spot and Futures are the only market types routed; any other enum value falls
                // through to null, matching the list from SupportedMarketTypes.
                MarketType.Spot => spot,
                MarketType.Futures => futures,
                _ => null,
            }
            : null;

    /// <summary>
    /// Market types supported on Hyperliquid; empty for any other exchange.
    /// </summary>
    public static IReadOnlyList<MarketType> SupportedMarketTypes(string exchangeId) =>
        IsHyperliquid(exchangeId)
            ? new[] { MarketType.Spot, MarketType.Futures }
            : Array.Empty<MarketType>();

    /// <summary>
    /// Exchange ids served by the Hyperliquid factories.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedExchanges = new[] { HyperliquidExchange.Id };
}
