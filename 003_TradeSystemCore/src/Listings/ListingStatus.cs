namespace TradeSystem.Core.Listings;

/// <summary>
/// Статус жизни монеты.
/// </summary>
public enum ListingStatus
{
    /// <summary>
    /// Order is not lifecycle order; Announced and DelistScheduled follow Delisted, so numeric
    /// comparisons do not express progression.
    /// </summary>
    Upcoming,
    Live,
    Delisted,
    Announced,
    DelistScheduled,
}
