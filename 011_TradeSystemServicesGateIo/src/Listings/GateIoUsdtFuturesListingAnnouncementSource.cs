using System.Text.Json;

using Microsoft.Extensions.Logging;

using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.Listings;

/// <summary>
/// Источник событий листинга для Gate.io USDT-перпетуалов: анонсы фьючерсного листинга
/// (<see cref="GateIoAnnouncementKind.FuturesListing"/>) плюс снимок REST
/// <c>GET /api/v4/futures/usdt/contracts</c>, отображённый через <see cref="MapToListing"/>.
/// Активы контрактов с <c>contract_type</c> кэшируются и исключаются в
/// <see cref="IsExcludedAnnouncement"/>. Делистинг: контракт <c>in_delisting</c>
/// / <c>status=delisting/delisted</c> → <c>Delisting</c>/<c>Delisted</c> с датой
/// <c>delisting_time</c>.
/// </summary>
public sealed class GateIoUsdtFuturesListingAnnouncementSource : GateIoListingSourceBase
{
    /// <summary>
    /// Volatile because the whole set is swapped by the snapshot and read by announcement
    /// filtering, possibly on other threads; the set itself is never mutated after publication.
    /// </summary>
    private volatile HashSet<string> _tradFiAssets = new(StringComparer.OrdinalIgnoreCase);

    public GateIoUsdtFuturesListingAnnouncementSource(
        HttpClient httpClient,
        GateIoAnnouncementFeed feed,
        ILogger<GateIoUsdtFuturesListingAnnouncementSource> logger)
        : base(httpClient, feed, logger)
    {
    }

    public override MarketType MarketType => MarketType.Futures;

    protected override string MarketLabel => "USDT-Futures";

    protected override GateIoAnnouncementKind ListingAnnouncementKind => GateIoAnnouncementKind.FuturesListing;

    /// <summary>Базовые исключения, активы из кэша контрактов с <c>contract_type</c>
    /// и анонсы со словами «Stock»/«Index» в заголовке.</summary>
    protected override bool IsExcludedAnnouncement(GateIoAnnouncement announcement, string asset)
    {
        if (base.IsExcludedAnnouncement(announcement, asset))
        {
            return true;
        }
        // Assets cached from contracts with a contract_type are excluded; the cache is empty until
        // the first successful snapshot.
        if (_tradFiAssets.Contains(asset))
        {
            return true;
        }
        // Title match is case-insensitive and substring-based, so any title containing these words
        // is excluded.
        return announcement.Title.Contains("Stock", StringComparison.OrdinalIgnoreCase)
            || announcement.Title.Contains("Index", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Снимок REST <c>GET /api/v4/futures/usdt/contracts</c> — контракты, для которых
    /// <see cref="MapToListing"/> вернул листинг. Заодно кэширует активы контрактов
    /// с <c>contract_type</c> для <see cref="IsExcludedAnnouncement"/>.</summary>
    protected override async Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(
        DateTime now, CancellationToken cancellationToken)
    {
        using var response = await HttpClient.GetAsync("/api/v4/futures/usdt/contracts", cancellationToken)
            .ConfigureAwait(false);
        // A failed request throws before the cache is touched, so the previous asset set stays in
        // effect.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            Logger.LogWarning(
                "[Service] [GateIo] [Listings] [USDT-Futures] contracts: неожиданный ответ ({Kind})",
                document.RootElement.ValueKind);
            return Array.Empty<Listing>();
        }

        var listings = new List<Listing>();
        // Built in a local set and published once at the end, so readers never see a half-filled
        // cache.
        var tradFiAssets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var contract in document.RootElement.EnumerateArray())
        {
            // Contracts with contract_type are skipped here before mapping; MapToListing repeats
            // the check so direct callers get the same result.
            if ((GateIoJson.ReadString(contract, "contract_type") ?? string.Empty).Length > 0)
            {
                // Контракт с contract_type не отображается в листинг; его актив — в кэш исключений.
                var inverseName = GateIoJson.ReadString(contract, "name");
                // Names that cannot be split add nothing to the cache but are still skipped as
                // listings.
                if (inverseName is not null && GateIoSymbols.TrySplit(inverseName, out var inverseAsset, out _))
                {
                    tradFiAssets.Add(inverseAsset);
                }
                continue;
            }
            var listing = MapToListing(contract, now);
            if (listing is not null)
            {
                listings.Add(listing);
            }
        }

        // Replacing the whole set drops assets whose contracts disappeared from the latest
        // response.
        _tradFiAssets = tradFiAssets; // кэш заменяется целиком
        return listings;
    }

    /// <summary>
    /// Контракт REST → листинг: <c>in_delisting</c>/<c>status=delisting/delisted</c> — <c>Delisting</c>/<c>Delisted</c>
    /// с датой <c>delisting_time</c> (будущий или в окне <see cref="DelistedWindow"/> назад, иначе дроп);
    /// <c>launch_time</c> в будущем или <c>status=prelaunch</c> — <c>Premarket</c>; <c>status=trading</c> с
    /// <c>launch_time</c> в окне <see cref="LiveListingWindow"/> назад — <c>Live</c>; прочее — дроп.
    /// </summary>
    public static Listing? MapToListing(JsonElement contract, DateTime now)
    {
        var name = GateIoJson.ReadString(contract, "name");
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // Any non-empty contract_type makes the contract unmappable, regardless of status or
        // dates.
        if ((GateIoJson.ReadString(contract, "contract_type") ?? string.Empty).Length > 0)
        {
            return null; // контракт с contract_type не отображается
        }
        if (!GateIoSymbols.TrySplit(name, out var baseAsset, out var quote))
        {
            return null;
        }

        // A missing status is treated as trading, so such a contract can still become Live by
        // launch_time.
        var status = GateIoJson.ReadString(contract, "status") ?? "trading";
        // Any one of in_delisting or the two statuses sends the contract down the delisting path,
        // bypassing launch_time.
        if (GateIoJson.ReadBool(contract, "in_delisting")
            || string.Equals(status, "delisting", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "delisted", StringComparison.OrdinalIgnoreCase))
        {
            // delisting_time is preferred; delisted_time is used only when the first is absent.
            var delistingTime = ReadUnixSeconds(contract, "delisting_time")
                ?? ReadUnixSeconds(contract, "delisted_time");
            // A delisting flag with no date at all is dropped rather than reported without a time.
            if (delistingTime is null)
            {
                return null;
            }

            ListingStatus delistingStatus;
            // A time equal to now counts as Delisted, since only a strictly later time is
            // Delisting.
            if (delistingTime.Value > now)
            {
                delistingStatus = ListingStatus.DelistScheduled;
            }
            else if (now - delistingTime.Value > DelistedWindow)
            {
                return null; // давний делистинг контракта — неактуально
            }
            else
            {
                delistingStatus = ListingStatus.Delisted;
            }

            return new Listing(
                "GateIo", new Symbol(name), MarketType.Futures, baseAsset, quote,
                delistingStatus, ListingSource.OfficialExchangeApi, ScheduledLaunchAt: delistingTime, FirstSeenLiveAt: null, now);
        }

        // A contract with no launch_time is dropped, even when trading.
        var launchTime = ReadUnixSeconds(contract, "launch_time");
        if (launchTime is null)
        {
            return null;
        }

        ListingStatus listingStatus;
        if (launchTime.Value > now || string.Equals(status, "prelaunch", StringComparison.OrdinalIgnoreCase))
        {
            // status=prelaunch — контракт ещё не в торговле, даже если launch_time уже прошёл.
            listingStatus = ListingStatus.Upcoming;
        }
        else
        {
            // Live — только торгуемый контракт, запущенный в пределах окна LiveListingWindow.
            if (!string.Equals(status, "trading", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Example: with a two-day window, a contract launched five days ago is dropped as no
            // longer a new listing.
            if (now - launchTime.Value > LiveListingWindow)
            {
                return null;
            }
            listingStatus = ListingStatus.Live;
        }

        return new Listing(
            "GateIo", new Symbol(name), MarketType.Futures, baseAsset, quote,
            listingStatus, ListingSource.OfficialExchangeApi, ScheduledLaunchAt: launchTime,
            FirstSeenLiveAt: listingStatus == ListingStatus.Live ? launchTime : null, now);
    }
}
