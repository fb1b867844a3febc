using System.Collections.Generic;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Listings;

public interface IListingAnnouncementSourceFactory
{
    /// <summary>
    /// Returns null for an unsupported exchange and market pair. GetSupportedSources lists the
    /// valid pairs.
    /// </summary>
    IListingAnnouncementSource? Get(string exchangeId, MarketType marketType);

    IReadOnlyList<(string ExchangeId, MarketType MarketType)> GetSupportedSources();
}
