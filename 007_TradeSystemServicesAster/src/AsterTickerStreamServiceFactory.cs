/*
 * Picks the spot or futures ticker stream service for the "Aster" exchange id, compared without
 * regard to case, through the shared helper. Any other id or market type yields null rather than
 * an exception.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterTickerStreamServiceFactory : ITickerStreamServiceFactory
    {
        private readonly ITickerStreamService _spot;
        private readonly ITickerStreamService _futures;

        public AsterTickerStreamServiceFactory(
            ITickerStreamService spot,
            ITickerStreamService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
            => AsterFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);
    }
}
