using System.Net.Http;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.Aster.Common.Dto;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Aster.Listings;

/// <summary>
/// Источник анонсов листингов Aster USDT-M Futures (<c>/fapi/v3/exchangeInfo</c>).
///
/// Маппинг:
/// <list type="bullet">
///   <item>
///     <b>PENDING_TRADING + onboardDate &gt; now</b> → Upcoming с
///     <see cref="Listing.ScheduledLaunchAt"/> = onboardDate. Переход в Live — по таймеру.
///   </item>
///   <item>
///     <b>TRADING</b> → Live; записи с onboardDate старше окна Live отбрасываются.
///   </item>
///   <item>
///     <b>PRE_SETTLE / SETTLING / CLOSE</b> → по DeliveryDate: дата в будущем —
///     <see cref="ListingStatus.DelistScheduled"/>; дата в прошлом или заглушка —
///     <see cref="ListingStatus.Delisted"/> (в пределах <see cref="DelistedWindow"/>).
///   </item>
///   <item>
///     Прочие статусы и контракты не PERPETUAL → запись не в скоупе.
///   </item>
///   <item>Общие фильтры: quote = USDT, без TEST*, без TradFi.</item>
/// </list>
/// </summary>
public sealed class AsterUsdtFuturesListingAnnouncementSource : AsterListingSourceBase
{
    private const string StatusPendingTrading = "PENDING_TRADING";
    private const string StatusTrading = "TRADING";
    private const string StatusPreSettle = "PRE_SETTLE";
    private const string StatusSettling = "SETTLING";
    private const string StatusClose = "CLOSE";
    private const string ContractTypePerpetual = "PERPETUAL";

    /// <summary>
    /// Окно отображения <see cref="ListingStatus.Delisted"/>: после истечения
    /// settleDate U-контракт исчезает из exchangeInfo — не держим фантомные записи бесконечно.
    /// </summary>
    private static readonly TimeSpan DelistedWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Значение-заглушка DeliveryDate (2100 год): дата расчёта не назначена.
    /// </summary>
    private const long DeliveryDateSentinel = 4_133_404_800_000L;

    public AsterUsdtFuturesListingAnnouncementSource(HttpClient httpClient, ILogger<AsterUsdtFuturesListingAnnouncementSource> logger)
        : base(httpClient, logger)
    {
    }

    public override MarketType MarketType => MarketType.Futures;

    protected override string MarketLabel => "USDT-Futures";

    protected override string ExchangeInfoPath => "/fapi/v3/exchangeInfo";

    protected override Listing? MapToListing(AsterSymbolDto symbol, DateTime now)
        => Map(symbol, now);

    /// <summary>
    /// Маппинг одной записи фьючерсного exchangeInfo в <see cref="Listing"/>.
    /// </summary>
    public static Listing? Map(AsterSymbolDto symbol, DateTime now)
    {
        if (!IsInScope(symbol)) return null;
        // An empty ContractType is let through; only an explicit value other than PERPETUAL is
        // rejected.
        if (!string.IsNullOrEmpty(symbol.ContractType)
            && !string.Equals(symbol.ContractType, ContractTypePerpetual, StringComparison.OrdinalIgnoreCase))
            return null;

        var onboardDate = ParseMs(symbol.OnboardDate);

        ListingStatus status;
        DateTime? scheduled;
        DateTime? firstSeenLive = null;

        if (string.Equals(symbol.Status, StatusPendingTrading, StringComparison.OrdinalIgnoreCase))
        {
            // Upcoming только при известной дате запуска в будущем.
            if (!onboardDate.HasValue || onboardDate.Value <= now)
                return null;

            status = ListingStatus.Upcoming;
            scheduled = onboardDate;
        }
        else if (string.Equals(symbol.Status, StatusTrading, StringComparison.OrdinalIgnoreCase))
        {
            status = ListingStatus.Live;
            scheduled = onboardDate;
            // Unlike Spot, FirstSeenLiveAt here is the onboard date, not the poll time; it is null
            // when no onboardDate is given.
            firstSeenLive = onboardDate;

            // Контракты старше окна LiveListingWindow не публикуем.
            if (onboardDate.HasValue && now - onboardDate.Value > LiveListingWindow)
                return null;
        }
        else if (IsDelistStatus(symbol.Status))
        {
            // settleDate > now → delisting с датой; иначе (или заглушка) → delisted.
            DateTime? delistDate;
            // A missing DeliveryDate becomes 0 here, so it falls through to ParseMs and becomes
            // null.
            if (symbol.DeliveryDate.GetValueOrDefault() == DeliveryDateSentinel)
            {
                delistDate = null; // заглушка — дата не назначена
            }
            else
            {
                delistDate = ParseMs(symbol.DeliveryDate);
            }

            // A contract in a delist status with no usable date is shown as Delisted, and it never
            // ages out of DelistedWindow.
            if (delistDate.HasValue && delistDate.Value > now)
            {
                status = ListingStatus.DelistScheduled;
                scheduled = delistDate;
            }
            else
            {
                // Delisted показываем только в пределах DelistedWindow.
                status = ListingStatus.Delisted;
                scheduled = delistDate;
                if (delistDate.HasValue && now - delistDate.Value > DelistedWindow)
                    return null;
            }
        }
        else
        {
            return null;
        }

        return new Listing(
            ExchangeId: "Aster",
            Symbol: new Symbol(symbol.Symbol!),
            MarketType: MarketType.Futures,
            BaseAsset: symbol.BaseAsset,
            QuoteAsset: symbol.QuoteAsset,
            Status: status,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: scheduled,
            FirstSeenLiveAt: firstSeenLive,
            ObservedAt: now);
    }

    private static bool IsDelistStatus(string status)
        => string.Equals(status, StatusPreSettle, StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, StatusSettling, StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, StatusClose, StringComparison.OrdinalIgnoreCase);
}
