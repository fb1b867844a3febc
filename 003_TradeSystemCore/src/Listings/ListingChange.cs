namespace TradeSystem.Core.Listings;

/// <summary>A diff between two consecutive registry snapshots.</summary>
public sealed record ListingChange(
    ListingChangeKind Kind,
    Listing Listing,
    ListingStatus? PreviousStatus = null);
