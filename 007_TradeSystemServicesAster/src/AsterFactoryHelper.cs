/*
 * Shared selection logic for the Aster factories: one case-insensitive exchange check decides
 * whether the spot instance, the futures instance or nothing is returned, and which market types
 * are reported.
 */
using System.Collections.Generic;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    internal static class AsterFactoryHelper
    {
        public static readonly IReadOnlyList<string> SupportedExchanges = ["Aster"];

        public static bool IsAster(string exchangeId)
            => string.Equals(exchangeId, "Aster", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The class constraint lets null mean "no service". A null exchangeId fails IsAster and
        /// also yields null.
        /// </summary>
        public static T? Pick<T>(string exchangeId, MarketType marketType, T? spot, T? futures)
            where T : class
            => !IsAster(exchangeId)
                ? null
                : marketType switch
                {
                    MarketType.Spot => spot,
                    MarketType.Futures => futures,
                    _ => null,
                };

        public static IReadOnlyList<MarketType> SupportedMarketTypes(string exchangeId)
            => IsAster(exchangeId)
                ? [MarketType.Spot, MarketType.Futures]
                : [];
    }
}
