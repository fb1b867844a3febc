/*
 * Returns the spot or futures kline stream service given at construction when the exchange id is
 * "Aster" in any casing. A different id or any other market type returns null.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterKlineStreamServiceFactory : IKlineStreamServiceFactory
    {
        private readonly IKlineStreamService _spot;
        private readonly IKlineStreamService _futures;

        public AsterKlineStreamServiceFactory(
            IKlineStreamService spot,
            IKlineStreamService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
            => AsterFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);
    }
}
