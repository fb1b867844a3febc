/*
 * Fetches KuCoin's futures instrument list over REST and keeps only USDT perpetual contracts of
 * asset class CRYPTO that are either scheduled to begin trading or began within the live window
 * while Open. Unlike the spot source, it passes no announcement feed to the base and tracks no
 * symbol set, so GetAllRestSymbolsAsync always yields an empty set. FetchRestSnapshotAsync simply
 * maps each item through the static MapToListing and drops nulls.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.UsdtFutures.MarketData;

namespace TradeSystem.Services.KuCoin.Listings;

/// <summary>
/// KuCoin linear USDT-margined futures (instrument v2, tradeType=FUTURES) — список контрактов
/// с полями <c>tradingStartTime</c> / <c>tradingStatus</c>, по которым классифицируем листинг
/// (Scheduled в будущем / Live Open (в пределах окна)). Отбираем USDT perpetual-контракты с
/// классом актива CRYPTO.
/// </summary>
public sealed class KuCoinUsdtFuturesListingAnnouncementSource : KuCoinListingSourceBase
{
    private const string Url = "/api/ua/v2/market/instrument?tradeType=FUTURES";

    public KuCoinUsdtFuturesListingAnnouncementSource(HttpClient httpClient, ILogger<KuCoinUsdtFuturesListingAnnouncementSource> logger)
        : base(httpClient, null, logger) { }

    public override MarketType MarketType => MarketType.Futures;
    protected override string MarketLabel => "USDT-Futures";

    protected override async Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(DateTime now, CancellationToken cancellationToken)
    {
        using var response = await HttpClient.GetAsync(Url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // A malformed envelope or missing list is logged and yields an empty result; HTTP failures
        // still throw.
        if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out var error) || !KuCoinJson.TryGetList(data, out var items))
        {
            Logger.LogWarning(
                "[Service] [KuCoin] [Listings] [USDT-Futures] instrument: неожиданный ответ ({Error})",
                error);
            return Array.Empty<Listing>();
        }
        var listings = new List<Listing>();
        foreach (var item in items.EnumerateArray())
        {
            var listing = MapToListing(item, now);
            if (listing != null) listings.Add(listing);
        }
        return listings;
    }

    protected override Task<HashSet<string>> GetAllRestSymbolsAsync(CancellationToken cancellationToken)
        => Task.FromResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    public static Listing? MapToListing(JsonElement contract, DateTime now)
    {
        var symbol = KuCoinJson.ReadString(contract, "symbol");
        if (string.IsNullOrEmpty(symbol)) return null;
        // Which contracts count as USDT perpetual is decided by the instrument service's
        // IsUsdtPerpetual check.
        if (!KuCoinUsdtFuturesInstrumentService.IsUsdtPerpetual(contract)) return null;
        // A missing assetClass is treated as CRYPTO, so only an explicit different value drops the
        // contract.
        if (!string.Equals(KuCoinJson.ReadString(contract, "assetClass") ?? "CRYPTO", "CRYPTO", StringComparison.OrdinalIgnoreCase)) return null;
        var baseCcy = KuCoinJson.ReadString(contract, "baseCurrency") ?? string.Empty;
        var quoteCcy = KuCoinJson.ReadString(contract, "quoteCurrency") ?? string.Empty;
        // Unlike spot there is no fallback to splitting the symbol; a missing currency drops the
        // contract.
        if (baseCcy.Length == 0 || quoteCcy.Length == 0) return null;
        var trading = ReadUnixTime(contract, "tradingStartTime");
        if (trading == null) return null;
        ListingStatus status;
        // Example: a start of 12:00 at now 11:00 gives Upcoming regardless of status; at 12:30 it
        // is Live only when tradingStatus is Open and 30 minutes does not exceed
        // LiveListingWindow.
        if (trading.Value > now)
        {
            status = ListingStatus.Upcoming;
        }
        else
        {
            if (!string.Equals(KuCoinJson.ReadString(contract, "tradingStatus"), "Open", StringComparison.OrdinalIgnoreCase)) return null;
            if (now - trading.Value > LiveListingWindow) return null;
            status = ListingStatus.Live;
        }
        return new Listing(
            ExchangeId: "KuCoin",
            Symbol: new Symbol(symbol),
            MarketType: MarketType.Futures,
            BaseAsset: KuCoinSymbols.NormalizeBaseAsset(baseCcy),
            QuoteAsset: quoteCcy,
            Status: status,
            Source: ListingSource.OfficialExchangeApi,
            ScheduledLaunchAt: trading,
            FirstSeenLiveAt: status == ListingStatus.Live ? trading : null,
            ObservedAt: now);
    }
}
