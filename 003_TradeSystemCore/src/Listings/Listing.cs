using TradeSystem.Core.Common;

namespace TradeSystem.Core.Listings;

/// <summary>
/// A pair known to a venue's universe, with provenance. One instance per path (spot vs USDT-M) per
/// venue minted from one input marketType. Exchange-neutral: BaseAsset/QuoteAsset are strings (not
/// venue id types) so this references only TradeSystem.Core.Common.
/// </summary>
public sealed record Listing(
    string ExchangeId,
    Symbol Symbol,
    MarketType MarketType,
    string BaseAsset,
    string QuoteAsset,
    ListingStatus Status,
    ListingSource Source,
    DateTime? ScheduledLaunchAt,
    DateTime? FirstSeenLiveAt,
    DateTime ObservedAt);
