/*
 * Routes market-data stream requests for Aster to the spot or futures instance supplied at
 * construction. It reports the supported exchange and market types through the same helper, so
 * these answers stay consistent with GetService.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
    {
        private readonly IMarketDataStreamService _spot;
        private readonly IMarketDataStreamService _futures;

        public AsterMarketDataStreamServiceFactory(
            IMarketDataStreamService spot,
            IMarketDataStreamService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType)
            => AsterFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);

        public IReadOnlyList<string> GetSupportedExchanges() => AsterFactoryHelper.SupportedExchanges;

        /// <summary>
        /// Any exchange id other than Aster, including null, gets an empty list.
        /// </summary>
        public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
            => AsterFactoryHelper.SupportedMarketTypes(exchangeId);
    }
}
