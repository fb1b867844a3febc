using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;

namespace TradeSystem.Abstractions.Listings;

/// <summary>
/// One source per exchange and market type, exposing the current listings and a stream of changes.
/// </summary>
public interface IListingAnnouncementSource
{
    string ExchangeId { get; }

    MarketType MarketType { get; }

    // Whether this source surfaces announcements ahead of actual listing time.
    bool SupportsUpcoming { get; }

    Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken);

    IObservable<ListingChange> Changes { get; }
}
