namespace TradeSystem.Services.GateIo.Listings;

/// <summary>
/// The kinds of listing announcement that are distinguished: spot listing, USDT perpetual listing
/// and delisting.
/// </summary>
public enum GateIoAnnouncementKind
{
    /// <summary>Новый листинг на споте.</summary>
    SpotListing,

    /// <summary>Новый perpetual-фьючерс USDT.</summary>
    FuturesListing,

    /// <summary>Делистинг.</summary>
    Delisting,
}
