namespace TradeSystem.Services.GateIo.Listings;

/// <summary>One announcement from the Gate.io announcement feed, with the assets named in its title.</summary>
/// <param name="PublishedAtUtc">When the announcement was posted.</param>
/// <param name="ScheduledAtUtc">When trading is scheduled to open, if the text gives it; otherwise null.</param>
public sealed record GateIoAnnouncement(
    GateIoAnnouncementKind Kind,
    IReadOnlyList<string> Assets,
    DateTime PublishedAtUtc,
    DateTime? ScheduledAtUtc,
    string Title);
