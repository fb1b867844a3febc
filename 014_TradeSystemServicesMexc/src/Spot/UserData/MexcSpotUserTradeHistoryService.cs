/*
 * Fetches a user's spot fills from the signed /api/v3/myTrades endpoint and maps each entry to a
 * UserTradeRecord. Each call looks up credentials by ExchangeId and sends the request through the
 * base class's GetSigned. GetTradeHistory returns one page with optional time bounds.
 * GetTradeHistoryByCursor pages backwards by sending a boundary time from the previous page as
 * endTime. Both cap the page size at 100 and drop any entry that MapTrade rejects.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using App.Market.Models;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Common;

namespace TradeSystem.Services.Mexc.Spot.UserData;

/// <summary>
/// Handles fetching historical trade (fill) records for MEXC Spot.
/// </summary>
public sealed class MexcSpotUserTradeHistoryService : BaseMexcSpotSignedHttpService, IUserTradeHistoryService
{
    /// <summary>
    /// Queried on every request, keyed by ExchangeId; a null result makes both fetch methods return
    /// empty instead of calling the endpoint.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;

    /// <param name="httpClient">HttpClient configured for the MEXC base address.</param>
    /// <param name="credentialStorage">Provides API credentials for request signing.</param>
    /// <param name="logger">Logger for structured diagnostic output.</param>
    /// <param name="timeSynchronizer">Synchronizes local time with MEXC server time.</param>
    public MexcSpotUserTradeHistoryService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<MexcSpotUserTradeHistoryService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer) => _credentialStorage = credentialStorage;

    /// <inheritdoc cref="BaseMexcSpotSignedHttpService.MarketTypeLabel" />
    protected override string MarketTypeLabel => "Spot";

    /// <inheritdoc cref="IUserTradeHistoryService.ExchangeId" />
    public string    ExchangeId    => StringTable.GetString1();
    /// <inheritdoc cref="IUserTradeHistoryService.MarketType" />
    public MarketType MarketType   => MarketType.Spot;
    /// <inheritdoc cref="IUserTradeHistoryService.RequiresSymbol" />
    public bool       RequiresSymbol => true;

    /// <inheritdoc cref="IUserTradeHistoryService.GetTradeHistory" />
    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string?       symbol    = null,
        long?         startTime = null,
        long?         endTime   = null,
        int           limit     = 500)
    {
        Logger.LogInformation("Fetching Spot trade history symbol={Symbol} limit={Limit}", symbol ?? "<all>", limit);

        // An empty symbol gives an empty list without any request, whereas GetTradeHistoryByCursor
        // throws for the same input.
        if (string.IsNullOrEmpty(symbol))
        {
            Logger.LogWarning("Spot trade history requires a symbol — skipping request");
            return Array.Empty<IUserTrade>();
        }

        // Request and parsing failures are logged and then rethrown, so only a missing symbol or
        // missing credentials produce an empty result.
        try
        {
            var credentials = await _credentialStorage.Get(ExchangeId).ConfigureAwait(false);
            if (credentials is null)
            {
                Logger.LogWarning("Cannot fetch Spot trade history — no credentials");
                return Array.Empty<IUserTrade>();
            }

            // Limits above 100 are cut to 100, so the default 500 sends limit=100; zero or
            // negative values pass through unchanged.
            var effectiveLimit = Math.Min(limit, 100);
            var query = $"?symbol={symbol}&limit={effectiveLimit}";
            if (startTime.HasValue)
                query += $"&startTime={startTime.Value}";
            if (endTime.HasValue)
                query += $"&endTime={endTime.Value}";

            var list = await GetSigned<List<Dto.MexcSpotUserTradeDto>>("/api/v3/myTrades", query, credentials).ConfigureAwait(false);

            // The capacity is the raw count; entries rejected by MapTrade are skipped, so the
            // result can be shorter than the server's list.
            var result = new List<IUserTrade>(list.Count);
            foreach (var dto in list)
            {
                var trade = MapTrade(dto);
                if (trade is not null) result.Add(trade);
            }

            Logger.LogInformation("Retrieved {Count} Spot trades", result.Count);
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to fetch Spot trade history");
            throw;
        }
    }

    /// <inheritdoc cref="IUserTradeHistoryService.GetTradeHistoryByCursor" />
    public async Task<(IReadOnlyList<IUserTrade> Trades, string? NextCursor)> GetTradeHistoryByCursor(
        string  symbol,
        string? cursor,
        int     limit)
    {
        // Unlike GetTradeHistory, this method treats a missing symbol as an error, and it neither
        // catches nor logs request failures.
        if (string.IsNullOrEmpty(symbol))
            throw new ArgumentException("Symbol is required for Spot trade history", nameof(symbol));

        var credentials = await _credentialStorage.Get(ExchangeId).ConfigureAwait(false);
        if (credentials is null)
        {
            Logger.LogWarning("No credentials — returning empty for symbol={Symbol}");
            return (Array.Empty<IUserTrade>(), null);
        }

        var effectiveLimit = Math.Min(limit, 100);
        var query = $"?symbol={symbol}&limit={effectiveLimit}";
        // The cursor is a millisecond time produced by the previous call and is sent as endTime; a
        // null or empty cursor sends no endTime.
        if (!string.IsNullOrEmpty(cursor)) query += "&endTime=" + cursor;

        var list     = await GetSigned<List<Dto.MexcSpotUserTradeDto>>("/api/v3/myTrades", query, credentials).ConfigureAwait(false);
        var trades   = new List<IUserTrade>(list.Count);
        foreach (var dto in list)
        {
            var t = MapTrade(dto);
            if (t is not null) trades.Add(t);
        }

        string? next = null;
        // Only a page that reaches the limit can have more, and a shorter page ends paging with a
        // null cursor. The count is taken after MapTrade filtering, so rejected entries can make a
        // full server page look like the last one.
        if (trades.Count >= effectiveLimit)
        {
            // The oldest trade time becomes the next endTime, which the server treats as inclusive,
            // so the trades at that millisecond are left to the next page, which returns them all.
            // Oldest trade at 1700000000000 gives cursor "1700000000000". A page that lies wholly in
            // one millisecond gives the millisecond before it, "1699999999999", so paging moves on.
            long minTime = long.MaxValue;
            for (var i = 0; i < trades.Count; i++)
                if (trades[i].Time < minTime) minTime = trades[i].Time;
            if (trades.Exists(t => t.Time != minTime))
            {
                trades.RemoveAll(t => t.Time == minTime);
                next = minTime.ToString(CultureInfo.InvariantCulture);
            }
            else if (minTime != long.MaxValue) next = (minTime - 1).ToString(CultureInfo.InvariantCulture);
        }

        Logger.LogDebug("Fetched Spot trades symbol={Symbol} fromId={Cursor} count={Count} hasMore={HasMore}",
            symbol, cursor is not null, trades.Count, next is not null);

        return (trades, next);
    }

    /// <summary>
    /// Returns null when the symbol or id is missing, when the price is unparsable, or when the
    /// quantity is unparsable or not positive. An unparsable commission becomes 0, because TryParse
    /// sets its out value to zero on failure. Both ids go through MexcIdConverter.ParseOrderId, and
    /// IsBuyer true maps to Buy, otherwise Sell.
    /// </summary>
    private static IUserTrade? MapTrade(Dto.MexcSpotUserTradeDto x)
    {
        if (string.IsNullOrEmpty(x.Symbol) || string.IsNullOrEmpty(x.Id)) return null;
        if (!decimal.TryParse(x.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))   return null;
        if (!decimal.TryParse(x.Qty,   NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) || qty <= 0) return null;
        decimal.TryParse(x.Commission, NumberStyles.Any, CultureInfo.InvariantCulture, out var commission);

        return new UserTradeRecord(x.Symbol, MexcIdConverter.ParseOrderId(x.Id), MexcIdConverter.ParseOrderId(x.OrderId),
            x.IsBuyer ? OrderSide.Buy : OrderSide.Sell, price, qty, commission,
            x.CommissionAsset ?? string.Empty, x.Time, x.IsMaker);
    }
}
