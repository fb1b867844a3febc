/*
 * Serves the ticker service for Aster. GetService picks the spot or futures instance, or null for
 * other exchanges or market types. The two listing methods report "Aster" and, for that id only,
 * Spot and Futures.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterTickerServiceFactory : ITickerServiceFactory
    {
        private readonly ITickerService _spot;
        private readonly ITickerService _futures;

        public AsterTickerServiceFactory(
            ITickerService spot,
            ITickerService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        /// <summary>
        /// For example, "ASTER" with Spot returns _spot.
        /// </summary>
        public ITickerService? GetService(string exchangeId, MarketType marketType)
            => AsterFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);

        public IReadOnlyList<string> GetSupportedExchanges() => AsterFactoryHelper.SupportedExchanges;

        public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
            => AsterFactoryHelper.SupportedMarketTypes(exchangeId);
    }
}
