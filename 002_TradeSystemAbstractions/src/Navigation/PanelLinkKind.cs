namespace TradeSystem.Abstractions.Navigation;

/// <summary>Identifies what a panel card's "go to" link points at.</summary>
public enum PanelLinkKind
{
    /// <summary>
    /// None is zero, so an unset link kind means the card has no link. The other values are
    /// explicit so stored numbers keep their meaning.
    /// </summary>
    None = 0,
    ActiveScreener = 1,
    OrderBook = 2,
    ScreenerTab = 3,
    Listings = 4,
    Impulses = 5,
    FlipScreener = 6,
    ExternalScreener = 7,
}
