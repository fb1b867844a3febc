/*
 * Maps a market type to one of two trade-history services. Unlike the other factories it takes no
 * exchange id, so the choice depends on the market type alone.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster
{
    public sealed class AsterUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
    {
        private readonly IUserTradeHistoryService _spot;
        private readonly IUserTradeHistoryService _futures;

        public AsterUserTradeHistoryServiceFactory(
            IUserTradeHistoryService spot,
            IUserTradeHistoryService futures)
        {
            _spot = spot;
            _futures = futures;
        }

        /// <summary>
        /// Spot and Futures map to their services; any other value gives null.
        /// </summary>
        public IUserTradeHistoryService? GetService(MarketType marketType)
            => marketType switch
            {
                MarketType.Spot => _spot,
                MarketType.Futures => _futures,
                _ => null,
            };

        /// <summary>
        /// Builds a new list on each call, always with spot first and then futures.
        /// </summary>
        public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
            => [_spot, _futures];
    }
}
