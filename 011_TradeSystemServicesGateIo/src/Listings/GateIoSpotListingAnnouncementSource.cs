using System.Text.Json;

using Microsoft.Extensions.Logging;

using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.Listings;

/// <summary>
/// Источник событий листинга для Gate.io Spot: анонсы спот-листинга
/// (<see cref="GateIoAnnouncementKind.SpotListing"/>) плюс снимок REST
/// <c>GET /api/v4/spot/currency_pairs</c>, отображённый через <see cref="MapToListing"/>.
/// </summary>
public sealed class GateIoSpotListingAnnouncementSource : GateIoListingSourceBase
{
    public GateIoSpotListingAnnouncementSource(
        HttpClient httpClient,
        GateIoAnnouncementFeed feed,
        ILogger<GateIoSpotListingAnnouncementSource> logger)
        : base(httpClient, feed, logger)
    {
    }

    public override MarketType MarketType => MarketType.Spot;

    protected override string MarketLabel => "Spot";

    protected override GateIoAnnouncementKind ListingAnnouncementKind => GateIoAnnouncementKind.SpotListing;

    /// <summary>Снимок REST <c>GET /api/v4/spot/currency_pairs</c> — пары, для которых
    /// <see cref="MapToListing"/> вернул листинг.</summary>
    protected override async Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(
        DateTime now, CancellationToken cancellationToken)
    {
        // Non-success statuses throw here, so the whole snapshot fails rather than returning a
        // partial list.
        using var response = await HttpClient.GetAsync("/api/v4/spot/currency_pairs", cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        // A body that parses but is not an array yields an empty snapshot with a warning instead
        // of an exception.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            Logger.LogWarning(
                "[Service] [GateIo] [Listings] [Spot] currency_pairs: неожиданный ответ ({Kind})",
                document.RootElement.ValueKind);
            return Array.Empty<Listing>();
        }

        var listings = new List<Listing>();
        foreach (var pair in document.RootElement.EnumerateArray())
        {
            var listing = MapToListing(pair, now);
            if (listing is not null)
            {
                listings.Add(listing);
            }
        }

        return listings;
    }

    /// <summary>
    /// Элемент <c>GET /api/v4/spot/currency_pairs</c> → листинг. <c>delisting_time</c> задан —
    /// <c>DelistScheduled</c> (в будущем) или <c>Delisted</c> в окне <see cref="DelistedWindow"/> назад, иначе дроп.
    /// Иначе по <c>buy_start</c>: в будущем или <c>type=premarket</c> — <c>Upcoming</c>; <c>tradable</c>
    /// с <c>buy_start</c> в окне <see cref="LiveListingWindow"/> назад — <c>Live</c>; прочее — дроп.
    /// </summary>
    public static Listing? MapToListing(JsonElement pair, DateTime now)
    {
        var symbolValue = GateIoJson.ReadString(pair, "id");
        if (string.IsNullOrEmpty(symbolValue))
        {
            return null;
        }

        var baseAsset = GateIoJson.ReadString(pair, "base") ?? string.Empty;
        var quote = GateIoJson.ReadString(pair, "quote") ?? string.Empty;
        // The split of id is used only when base or quote is missing or empty; explicit fields win
        // otherwise.
        if (baseAsset.Length == 0 || quote.Length == 0)
        {
            if (!GateIoSymbols.TrySplit(symbolValue, out baseAsset, out quote))
            {
                return null;
            }
        }
        // Leveraged tokens are dropped before any status logic, so they never appear as listed,
        // premarket or delisted.
        if (GateIoSymbols.IsLeveragedToken(baseAsset))
        {
            return null;
        }

        var tradeStatus = GateIoJson.ReadString(pair, "trade_status") ?? string.Empty;
        var delistingTime = ReadUnixSeconds(pair, "delisting_time");
        // A set delisting_time takes precedence over buy_start; such a pair is never reported as
        // Upcoming or Live.
        if (delistingTime is not null)
        {
            // Делистинг/sunset: только будущий или только что ушедший в делистинг — давний дроп.
            ListingStatus status;
            // A delisting exactly at now counts as Delisted, since only a strictly later time is
            // DelistScheduled.
            if (delistingTime.Value > now)
            {
                status = ListingStatus.DelistScheduled;
            }
            else if (now - delistingTime.Value > DelistedWindow)
            {
                return null;
            }
            else
            {
                status = ListingStatus.Delisted;
            }

            return new Listing(
                "GateIo", new Symbol(symbolValue), MarketType.Spot, baseAsset, quote,
                status, ListingSource.OfficialExchangeApi, ScheduledLaunchAt: delistingTime, FirstSeenLiveAt: null, now);
        }

        // Листинг — по buy_start: будущий или премаркет, иначе недавно открытая торговля.
        var buyStart = ReadUnixSeconds(pair, "buy_start");
        // Without buy_start there is no listing date, so the pair is dropped even when tradable.
        if (buyStart is null)
        {
            return null;
        }

        var isPremarket = string.Equals(GateIoJson.ReadString(pair, "type"), "premarket", StringComparison.OrdinalIgnoreCase);
        ListingStatus listingStatus;
        // Premarket type wins even when buy_start has already passed, so tradable is not checked
        // for it.
        if (buyStart.Value > now || isPremarket)
        {
            listingStatus = ListingStatus.Upcoming;
        }
        else
        {
            // Live — только tradable-пара, открывшаяся в пределах окна LiveListingWindow.
            if (!string.Equals(tradeStatus, "tradable", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Example: with a two-day window, buy_start three days ago means an old pair, not a
            // new listing, and it is dropped.
            if (now - buyStart.Value > LiveListingWindow)
            {
                return null;
            }
            listingStatus = ListingStatus.Live;
        }

        // FirstSeenLiveAt is filled only for Live; for Upcoming buy_start is still in ScheduledLaunchAt
        // as the expected start.
        return new Listing(
            "GateIo", new Symbol(symbolValue), MarketType.Spot, baseAsset, quote,
            listingStatus, ListingSource.OfficialExchangeApi, ScheduledLaunchAt: buyStart,
            FirstSeenLiveAt: listingStatus == ListingStatus.Live ? buyStart : null, now);
    }
}
