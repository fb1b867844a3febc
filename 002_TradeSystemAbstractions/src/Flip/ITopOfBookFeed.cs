using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;

namespace TradeSystem.Abstractions.Flip;

/// <summary>
/// A feed is fixed to one exchange and one market type.
/// </summary>
public interface ITopOfBookFeed
{
    string ExchangeId { get; }
    MarketType MarketType { get; }

    // Single event stream across all currently-subscribed symbols of this feed.
    IObservable<TopOfBookQuote> Quotes { get; }

    // The returned subscription gives the feed the symbols to stream.
    ITickerSymbolSubscription RegisterSubscriber();
}

public interface ITopOfBookFeedFactory
{
    /// <summary>
    /// GetFeed returns null when the exchange and market pair has no feed.
    /// </summary>
    IReadOnlyList<string> GetSupportedExchanges(MarketType marketType);

    ITopOfBookFeed? GetFeed(string exchangeId, MarketType marketType);
}
