using System;

namespace TradeSystem.Abstractions.Listings;

/// <summary>
/// Cached result of a single listing-announcement parse.
///
/// Keyed by <see cref="SourceUrl"/> together with the parse outcome in <see cref="Status"/>
/// and the time of the parse in <see cref="ParsedAtUtc"/>.
/// <see cref="ListingTimeUtc"/> is set when the listing time was resolved.
/// </summary>
public sealed record ParsedAnnouncementCacheEntry(
    string SourceUrl,
    string ExchangeId,
    string? BaseAsset,
    string? QuoteAsset,
    DateTime? ListingTimeUtc,
    DateTime ParsedAtUtc,
    ParsedAnnouncementStatus Status = ParsedAnnouncementStatus.Ok);
