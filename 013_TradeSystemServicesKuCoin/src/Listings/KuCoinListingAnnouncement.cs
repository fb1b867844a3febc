namespace TradeSystem.Services.KuCoin.Listings;

/// <summary>One listing entry from the announcement feed.</summary>
/// <param name="PublishedAtUtc">When the announcement was posted.</param>
/// <param name="ScheduledAtUtc">When trading is scheduled to open, if known; otherwise null.</param>
public sealed record KuCoinListingAnnouncement(string Asset, DateTime PublishedAtUtc, DateTime? ScheduledAtUtc, string Title);
