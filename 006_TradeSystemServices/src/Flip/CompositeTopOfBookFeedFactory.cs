/*
 * Picks a top-of-book feed by exchange id and market type from a set fixed at construction, and
 * lists the exchanges registered for a market type; both lookups scan that set in order.
 */
using System;
using System.Collections.Generic;
using TradeSystem.Abstractions.Flip;

namespace TradeSystem.Services.Flip;

public sealed class CompositeTopOfBookFeedFactory : ITopOfBookFeedFactory
{
    private readonly List<ITopOfBookFeed> _feeds;

    public CompositeTopOfBookFeedFactory(IEnumerable<ITopOfBookFeed> feeds)
    {
        // The enumerable is copied once, so later changes to the caller's collection do not affect
        // lookups.
        _feeds = new List<ITopOfBookFeed>(feeds);
    }

    public ITopOfBookFeed? GetFeed(string exchangeId, TradeSystem.Core.Common.MarketType marketType)
    {
        foreach (var feed in _feeds)
        {
            // Exchange ids match case-insensitively; with duplicates, the earliest feed wins.
            if (feed.MarketType == marketType && string.Equals(feed.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase))
                return feed;
        }
        return null;
    }

    public IReadOnlyList<string> GetSupportedExchanges(TradeSystem.Core.Common.MarketType marketType)
    {
        var list = new List<string>();
        foreach (var feed in _feeds)
        {
            if (feed.MarketType == marketType)
                list.Add(feed.ExchangeId);
        }
        // Empty when no feed matches; repeated exchange ids are kept as-is.
        return list;
    }
}
