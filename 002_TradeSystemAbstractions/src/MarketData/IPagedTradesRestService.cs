using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Optional capability for exchanges that expose historical trades via query parameters.
/// </summary>
public interface IPagedTradesRestService
{
    /// <summary>
    /// Historical trades with <c>tradeId &gt;= fromId</c>, at most <paramref name="limit"/>.
    /// </summary>
    Task<IReadOnlyList<Trade>> GetTradesFromId(
        Symbol symbol,
        long fromId,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Trades with timestamps between <paramref name="startTimeMs"/> and <paramref name="endTimeMs"/>,
    /// at most <paramref name="limit"/>.
    /// </summary>
    Task<IReadOnlyList<Trade>> GetTradesInWindow(
        Symbol symbol,
        long startTimeMs,
        long endTimeMs,
        int limit,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Non-pageable endpoint that returns a small tail of the latest trades.
/// </summary>
public interface IRecentTradesRestService
{
    /// <summary>
    /// Each service is bound to one exchange and market pair.
    /// </summary>
    string ExchangeId { get; }
    MarketType MarketType { get; }
    /// <summary>
    /// Tail of the most recent trades for <paramref name="symbol"/>: at most <paramref name="limit"/> items.
    /// </summary>
    Task<IReadOnlyList<Trade>> GetRecentTrades(
        Symbol symbol,
        int limit,
        CancellationToken cancellationToken = default);
}

/// <summary>Resolves the <see cref="IRecentTradesRestService"/> for a concrete (exchange, market) pair.</summary>
public interface IRecentTradesRestServiceFactory
{
    /// <summary>
    /// The lookup uses that same exchange and market pair.
    /// </summary>
    IRecentTradesRestService GetService(string exchangeId, MarketType marketType);
}
