/*
 * Returns the spot or futures kline REST service passed in, but only when the exchange id equals
 * "Aster" ignoring case and the market type is Spot or Futures. Otherwise it returns null.
 */
using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterKlineRestServiceFactory : IKlineRestServiceFactory
    {
        private readonly IKlineRestService _spot;
        private readonly IKlineRestService _futures;

        public AsterKlineRestServiceFactory(
            IKlineRestService spot,
            IKlineRestService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        public IKlineRestService? GetService(string exchangeId, MarketType marketType)
            => AsterFactoryHelper.Pick<IKlineRestService>(exchangeId, marketType, _spot, _futures);
    }
}
