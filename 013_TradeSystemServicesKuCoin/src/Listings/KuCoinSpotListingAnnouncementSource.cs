/*
 * Fetches KuCoin's spot instrument list over REST and turns each entry into a Listing when it is
 * either scheduled to start trading later or started recently with trading enabled.
 * FetchRestSnapshotAsync parses the response, collects every non-empty symbol into a fresh set and
 * passes each item through the static MapToListing. The set replaces _allSymbols only after a
 * successful parse, and GetAllRestSymbolsAsync hands back whatever set was stored last.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Listings;

/// <summary>
/// KuCoin spot (instrument v2, tradeType=SPOT) — список торгуемых инструментов с полями
/// <c>tradingStartTime</c> / <c>tradingStatus</c>/<c>market</c>, по которым классифицируем листинг
/// (Scheduled в будущем / Live TradingEnabled (в пределах окна)).
/// </summary>
public sealed class KuCoinSpotListingAnnouncementSource : KuCoinListingSourceBase
{
    private const string Url = "/api/ua/v2/market/instrument?tradeType=SPOT";

    /// <summary>
    /// Replaced wholesale after each successful snapshot rather than mutated; empty until the first
    /// one and left unchanged when a response is malformed.
    /// </summary>
    private HashSet<string> _allSymbols = new(StringComparer.OrdinalIgnoreCase);

    public KuCoinSpotListingAnnouncementSource(HttpClient httpClient, KuCoinAnnouncementFeed feed, ILogger<KuCoinSpotListingAnnouncementSource> logger)
        : base(httpClient, feed, logger) { }

    public override MarketType MarketType => MarketType.Spot;
    protected override string MarketLabel => "Spot";

    protected override async Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(DateTime now, CancellationToken cancellationToken)
    {
        using var response = await HttpClient.GetAsync(Url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // A malformed envelope or missing list is logged and yields an empty result instead of
        // throwing, while HTTP failures still throw from EnsureSuccessStatusCode.
        if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out var error) || !KuCoinJson.TryGetList(data, out var items))
        {
            Logger.LogWarning(
                "[Service] [KuCoin] [Listings] [Spot] instrument: неожиданный ответ ({Error})",
                error);
            return Array.Empty<Listing>();
        }
        var listings = new List<Listing>();
        // Symbols are recorded before mapping, so the set also holds instruments MapToListing
        // rejects, such as Stocks entries or listings outside the window.
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items.EnumerateArray())
        {
            var symbol = KuCoinJson.ReadString(item, "symbol");
            if (!string.IsNullOrEmpty(symbol)) all.Add(symbol);
            var listing = MapToListing(item, now);
            if (listing != null) listings.Add(listing);
        }
        _allSymbols = all;
        return listings;
    }

    /// <summary>
    /// Returns the stored instance itself, so callers share the set produced by the last snapshot.
    /// </summary>
    protected override Task<HashSet<string>> GetAllRestSymbolsAsync(CancellationToken cancellationToken) => Task.FromResult(_allSymbols);

    public static Listing? MapToListing(JsonElement item, DateTime now)
    {
        var symbol = KuCoinJson.ReadString(item, "symbol");
        if (string.IsNullOrEmpty(symbol)) return null;
        if (string.Equals(KuCoinJson.ReadString(item, "market"), "Stocks", StringComparison.OrdinalIgnoreCase)) return null;
        var baseCcy = KuCoinJson.ReadString(item, "baseCurrency") ?? string.Empty;
        var quoteCcy = KuCoinJson.ReadString(item, "quoteCurrency") ?? string.Empty;
        // If either currency field is missing, both are taken from splitting the symbol, and the
        // item is dropped when the split fails.
        if (baseCcy.Length == 0 || quoteCcy.Length == 0)
        {
            if (!KuCoinSymbols.TrySplitSpot(symbol, out baseCcy, out quoteCcy)) return null;
        }
        var trading = ReadUnixTime(item, "tradingStartTime");
        if (trading == null) return null;
        ListingStatus status;
        // Example: with a start of 12:00 and now at 11:00 the item is Upcoming whatever its
        // tradingStatus; at 12:30 it is Live only if tradingStatus is TradingEnabled and 30
        // minutes does not exceed LiveListingWindow.
        if (trading.Value > now)
        {
            status = ListingStatus.Upcoming;
        }
        else
        {
            if (!string.Equals(KuCoinJson.ReadString(item, "tradingStatus"), "TradingEnabled", StringComparison.OrdinalIgnoreCase)) return null;
            // The comparison is strict, so an elapsed time exactly equal to the window still
            // counts as Live.
            if (now - trading.Value > LiveListingWindow) return null;
            status = ListingStatus.Live;
        }
        return new Listing(
            ExchangeId: "KuCoin",
            Symbol: new Symbol(symbol),
            MarketType: MarketType.Spot,
            BaseAsset: baseCcy,
            QuoteAsset: quoteCcy,
            Status: status,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: trading,
            FirstSeenLiveAt: status == ListingStatus.Live ? trading : null,
            ObservedAt: now);
    }
}
