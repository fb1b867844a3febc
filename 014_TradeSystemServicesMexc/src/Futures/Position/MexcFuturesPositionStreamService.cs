/*
 * Turns the user data stream's account-position updates into a stream of single positions. A
 * caller can watch one instrument or every position. Nothing is fetched here: each call only
 * builds a query over the account-position observable.
 */
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using App.Strings;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Abstractions.PositionStream;

namespace TradeSystem.Services.Mexc.Futures.Position
{
    public sealed class MexcFuturesPositionStreamService : IPositionStreamService
    {
        private readonly IUserDataStreamService _userDataStreamService;
        private readonly ILogger<MexcFuturesPositionStreamService> _logger;

        /// <summary>
        /// Always true, because positions come from the account stream.
        /// </summary>
        public bool SupportsPositions => true;

        public MexcFuturesPositionStreamService(
            IUserDataStreamService userDataStreamService,
            ILogger<MexcFuturesPositionStreamService> logger)
        {
            _userDataStreamService = userDataStreamService;
            _logger = logger;
        }

        public IObservable<IPosition> SubscribePosition(Instrument instrument)
        {
            var symbol = instrument.Symbol.Value;
            _logger.LogInformation(StringTable.GetString314(), symbol);

            // Each account update may carry several positions. SelectMany emits them one at a
            // time, and the symbol match ignores case. The Do step only logs at debug level and
            // does not change what passes through.
            return this._userDataStreamService.SubscribeAccountPositions()
                .SelectMany(x => x.Positions)
                .Where(x => string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Do(position => _logger.LogDebug(
                    StringTable.GetString551(),
                    position.Symbol,
                    position.PositionAmt,
                    position.EntryPrice));
        }

        public IObservable<IPosition> SubscribeAllPositions()
        {
            _logger.LogInformation(StringTable.GetString315());

            // No filtering or per-position logging happens here, so every position in every update
            // is passed on.
            return _userDataStreamService.SubscribeAccountPositions()
                .SelectMany(x => x.Positions);
        }
    }
}
