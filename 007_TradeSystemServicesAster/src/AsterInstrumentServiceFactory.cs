/*
 * Hands out the spot or futures instrument service for Aster by delegating to the shared helper,
 * so exchange matching and the Spot/Futures mapping follow the same rules as the sibling
 * factories.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterInstrumentServiceFactory : IInstrumentServiceFactory
    {
        private readonly IInstrumentService _spot;
        private readonly IInstrumentService _futures;

        public AsterInstrumentServiceFactory(
            IInstrumentService spot,
            IInstrumentService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        public IInstrumentService? GetService(string exchangeId, MarketType marketType)
            => AsterFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);

        /// <summary>
        /// Returns the helper's single static list, so every caller gets the same instance.
        /// </summary>
        public IReadOnlyList<string> GetSupportedExchanges() => AsterFactoryHelper.SupportedExchanges;

        public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
            => AsterFactoryHelper.SupportedMarketTypes(exchangeId);
    }
}
