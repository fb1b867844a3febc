/*
 * Resolves the account-info service for an exchange and market type. Only the exchange id "Aster",
 * matched ignoring case, is served: Spot and Futures map to the two services given at
 * construction. Any other id or market type returns null.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterAccountInfoServiceFactory : IAccountInfoServiceFactory
    {
        private readonly IAccountInfoService _spot;
        private readonly IAccountInfoService _futures;

        public AsterAccountInfoServiceFactory(
            IAccountInfoService spot,
            IAccountInfoService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        /// <summary>
        /// Any casing matches, so "aster" with Futures returns _futures. A null id fails
        /// string.Equals, so it returns null just like an unknown exchange.
        /// </summary>
        public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
            => string.Equals(exchangeId, "Aster", System.StringComparison.OrdinalIgnoreCase)
                ? marketType switch
                {
                    MarketType.Spot => _spot,
                    MarketType.Futures => _futures,
                    _ => null,
                }
                : null;

        public IReadOnlyList<string> GetSupportedExchanges() => ["Aster"];

        public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
            => string.Equals(exchangeId, "Aster", System.StringComparison.OrdinalIgnoreCase)
                ? [MarketType.Spot, MarketType.Futures]
                : [];
    }
}
