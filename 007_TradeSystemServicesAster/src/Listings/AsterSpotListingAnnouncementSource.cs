using System.Net.Http;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.Aster.Common.Dto;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Aster.Listings;

/// <summary>
/// Источник анонсов листингов Aster Spot (<c>/api/v3/exchangeInfo</c>).
///
/// Поля и смысл:
/// <list type="bullet">
///   <item><description><b>ListingTime</b>: время листинга. 0 или отсутствие — запись
///       отбрасывается.</description></item>
///   <item><description><b>Status</b>: <c>TRADING</c> — до наступления ListingTime пара
///       Upcoming, после — Live. Любой другой статус — не в скоупе.</description></item>
///   <item><description><b>UnderlyingSubType: STOCK / ETF / Commodities</b>: TradFi —
///       исключаем.</description></item>
///   <item><description><b>Quote = USDT, не TEST*</b>: только USDT-пары без тестовых символов.</description></item>
/// </list>
/// </summary>
public sealed class AsterSpotListingAnnouncementSource : AsterListingSourceBase
{
    private const string StatusTrading = "TRADING";

    public AsterSpotListingAnnouncementSource(HttpClient httpClient, ILogger<AsterSpotListingAnnouncementSource> logger)
        : base(httpClient, logger)
    {
    }

    public override MarketType MarketType => MarketType.Spot;

    protected override string MarketLabel => "Spot";

    protected override string ExchangeInfoPath => "/api/v3/exchangeInfo";

    protected override Listing? MapToListing(AsterSymbolDto symbol, DateTime now)
        => Map(symbol, now);

    /// <summary>
    /// Маппинг одной записи exchangeInfo в <see cref="Listing"/>.
    /// <list type="bullet">
    ///   <item>ListingTime &gt; now → <see cref="ListingStatus.Upcoming"/>.</item>
    ///   <item>Status <c>TRADING</c>, <c>ListingTime &lt;= now &lt;= ListingTime + LiveListingWindow</c>
    ///       → <see cref="ListingStatus.Live"/>.</item>
    ///   <item>Более старые записи, статусы кроме TRADING, quote не USDT, TEST*, TradFi → <c>null</c>.</item>
    /// </list>
    /// </summary>
    public static Listing? Map(AsterSymbolDto symbol, DateTime now)
    {
        // The shared filters run first, so the time checks below never see a null symbol, a
        // non-USDT quote or a TradFi pair.
        if (!IsInScope(symbol)) return null;

        var listingTime = ParseMs(symbol.ListingTime);
        if (listingTime is null) return null; // устаревшие записи (ListingTime=0)

        // Upcoming = ListingTime > now.
        // Live = TRADING с ListingTime в прошлом, в пределах LiveListingWindow.
        ListingStatus status;
        DateTime? firstSeenLive;

        // A pair is Upcoming only when it is TRADING and its ListingTime is still ahead; any other
        // status returns null.
        if (listingTime.Value > now) // Scheduled
        {
            if (!string.Equals(symbol.Status, StatusTrading, StringComparison.OrdinalIgnoreCase))
                return null;
            status = ListingStatus.Upcoming;
            // FirstSeenLiveAt = null до перехода Upcoming → Live (таймер или дельта).
            firstSeenLive = null;
        }
        else // Live-без-upcoming
        {
            if (!string.Equals(symbol.Status, StatusTrading, StringComparison.OrdinalIgnoreCase))
                return null;
            // Записи старше окна LiveListingWindow не публикуем.
            if (now - listingTime.Value > LiveListingWindow)
                return null;
            status = ListingStatus.Live;
            // Пара обнаружена при текущем опросе, а не в момент ListingTime.
            firstSeenLive = now;
        }

        // Symbol can only be non-null here, because IsInScope rejected null and empty symbols.
        return new Listing(
            ExchangeId: "Aster",
            Symbol: new Symbol(symbol.Symbol!),
            MarketType: MarketType.Spot,
            BaseAsset: symbol.BaseAsset,
            QuoteAsset: symbol.QuoteAsset,
            Status: status,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: listingTime,
            FirstSeenLiveAt: firstSeenLive,
            ObservedAt: now);
    }
}
