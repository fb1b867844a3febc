/*
 * Fetches one symbol's spot executions from Bybit's `/v5/execution/list` endpoint through the base
 * class's `GetSigned` and maps them into `IUserTrade` values. `GetTradeHistory` makes one request
 * bounded by an optional time window. `GetTradeHistoryByCursor` fetches one page at a time and
 * returns the cursor for the next page. Both methods read credentials from storage on every call,
 * cap the page size at 100 and throw when the response has a nonzero RetCode. Both share
 * `ConvertToUserTrade`, which drops malformed items instead of failing the whole page.
 */
using System.Globalization;
using System.Net.Http;
using Microsoft.Extensions.Logging;

using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Services.Bybit.Common;
using TradeSystem.Abstractions.Credentials;
using Bybit.Payloads;

namespace TradeSystem.Services.Bybit.Spot.UserData;

public sealed class BybitSpotUserTradeHistoryService : BaseBybitSignedHttpService, IUserTradeHistoryService
{
    /// <summary>
    /// Credentials are read on each call rather than cached, so a change in storage takes effect on
    /// the next request.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel => "Spot";

    public string ExchangeId => ExchangeIds.Bybit;
    public MarketType MarketType => MarketType.Spot;
    public bool RequiresSymbol => true;

    public BybitSpotUserTradeHistoryService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BybitSpotUserTradeHistoryService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        Logger.LogInformation("Getting trade history for symbol={Symbol}, limit={Limit}", symbol ?? "all", limit);

        // A null or empty symbol gives an empty list here, while `GetTradeHistoryByCursor` throws
        // `ArgumentException` for the same input.
        if (string.IsNullOrEmpty(symbol))
        {
            Logger.LogWarning("Bybit execution history requires a symbol. Returning empty list.");
            return Array.Empty<IUserTrade>();
        }

        try
        {
            // Missing credentials also give an empty list, so an empty result can mean no symbol,
            // no credentials or no trades.
            var credentials = await _credentialStorage.Get(ExchangeIds.Bybit);
            if (credentials == null)
            {
                Logger.LogWarning("No credentials found");
                return Array.Empty<IUserTrade>();
            }

            // Only one request is made, so at most 100 trades come back whatever `limit` asks for;
            // `GetTradeHistoryByCursor` is the way to read further.
            var queryString = BuildQueryString(symbol, startTime, endTime, limit);
            var result = await GetSigned<BybitUserTradeResponse>(
                "/v5/execution/list",
                queryString,
                credentials);

            // A nonzero RetCode is logged and raised as an exception, so callers can tell an API
            // error from a symbol with no trades.
            if (result.RetCode != 0)
            {
                Logger.LogWarning("API error: {RetCode} - {RetMsg}", result.RetCode, result.RetMsg);
                throw new InvalidOperationException($"Bybit spot trade history error: retCode={result.RetCode}, retMsg={result.RetMsg}");
            }

            // A null Result or List is treated as zero executions rather than as an error.
            var executions = result.Result?.List ?? new List<BybitUserTradeItem>();
            var trades = new List<IUserTrade>(executions.Count);
            foreach (var execution in executions)
            {
                var trade = ConvertToUserTrade(execution);
                if (trade is not null)
                    trades.Add(trade);
            }

            Logger.LogInformation("Retrieved {TradeCount} trades", trades.Count);
            return trades;
        }
        catch (Exception ex)
        {
            // This also catches the `InvalidOperationException` thrown above, so an API error is
            // logged as both a warning and an error. `throw;` keeps the original stack trace.
            Logger.LogError(ex, "Failed to get trade history");
            throw;
        }
    }

    private static string BuildQueryString(string symbol, long? startTime, long? endTime, int limit)
    {
        // For example, a limit of 500 becomes 100 and a limit of 50 stays 50. Zero or negative
        // values pass through unchanged, because `Math.Min` only caps.
        var finalLimit = Math.Min(limit, 100);
        var queryString = $"category=spot&symbol={symbol}&limit={finalLimit}";

        // Each time bound is appended only when one is supplied, and its value is passed through
        // exactly as given.
        if (startTime.HasValue)
        {
            queryString += $"&startTime={startTime.Value}";
        }
        if (endTime.HasValue)
        {
            queryString += $"&endTime={endTime.Value}";
        }

        return queryString;
    }

    /// <summary>
    /// Maps a Bybit execution item to the normalized <see cref="IUserTrade"/> shape.
    /// Returns null when required fields are missing or
    /// unparsable so the caller can skip the entry without crashing the page.
    /// </summary>
    private static IUserTrade? ConvertToUserTrade(BybitUserTradeItem item)
    {
        if (string.IsNullOrEmpty(item.Symbol) || string.IsNullOrEmpty(item.ExecId))
            return null;

        // Price and quantity are both required, and a quantity of zero or less drops the item
        // while a zero price is kept. Invariant culture makes "0.5" parse the same way under any
        // machine culture.
        if (!decimal.TryParse(item.ExecPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var price) ||
            !decimal.TryParse(item.ExecQty, NumberStyles.Any, CultureInfo.InvariantCulture, out var quantity) ||
            quantity <= 0m)
        {
            return null;
        }

        var fee = 0m;
        // A failed `TryParse` sets `fee` to 0, so a missing or unparsable fee keeps the trade with
        // a zero fee instead of dropping it.
        decimal.TryParse(item.ExecFee, NumberStyles.Any, CultureInfo.InvariantCulture, out fee);

        var time = 0L;
        // In the same way, an unparsable or missing time becomes 0.
        long.TryParse(item.ExecTime, out time);

        // The match ignores case, so "sell" maps to Sell, and null, empty or any other text maps
        // to Buy.
        var side = item.Side?.ToUpperInvariant() switch
        {
            "BUY" => OrderSide.Buy,
            "SELL" => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        // A null FeeCurrency is passed on as an empty string.
        return new BybitSpotUserTrade(
            item.Symbol,
            ParseLongOrNeg(item.ExecId),
            ParseLongOrNeg(item.OrderId),
            side,
            price,
            quantity,
            fee,
            item.FeeCurrency ?? string.Empty,
            time,
            item.IsMaker);
    }

    /// <summary>
    /// Both the execution id and the order id go through `SymbolIdHasher.ParseSymbolId`.
    /// </summary>
    private static long ParseLongOrNeg(string? value)
        => SymbolIdHasher.ParseSymbolId(value);

    /// <summary>
    /// Cursor-paginated trade history. <paramref name="cursor"/> is the cursor
    /// returned by the previous page; pass null for the first page.
    /// Returns the trades for the page plus the next cursor (null when there
    /// are no more pages).
    /// </summary>
    public async Task<(IReadOnlyList<IUserTrade> Trades, string? NextCursor)> GetTradeHistoryByCursor(
        string symbol,
        string? cursor,
        int limit)
    {
        if (string.IsNullOrEmpty(symbol))
            throw new ArgumentException("Symbol is required for cursor pagination", nameof(symbol));

        // This method has no try/catch, so failures from storage or `GetSigned` reach the caller
        // without being logged here.
        var credentials = await _credentialStorage.Get(ExchangeIds.Bybit);
        if (credentials == null)
        {
            Logger.LogWarning("No credentials found");
            return (Array.Empty<IUserTrade>(), null);
        }

        // The same cap applies as in `BuildQueryString`, and no time bounds are sent on this path.
        var finalLimit = Math.Min(limit, 100);
        var queryString = $"category=spot&symbol={symbol}&limit={finalLimit}";
        if (!string.IsNullOrEmpty(cursor))
        {
            // The cursor is percent-encoded because it is opaque server text that may hold
            // reserved characters; for example, "a=b" becomes "a%3Db".
            queryString += $"&cursor={Uri.EscapeDataString(cursor)}";
        }

        var result = await GetSigned<BybitUserTradeResponse>(
            "/v5/execution/list",
            queryString,
            credentials);

        if (result.RetCode != 0)
        {
            Logger.LogWarning("API error: {RetCode} - {RetMsg}", result.RetCode, result.RetMsg);
            // An API error is raised, so a paging loop sees a failed page rather than the last one.
            throw new InvalidOperationException($"Bybit spot trade history error: retCode={result.RetCode}, retMsg={result.RetMsg}");
        }

        var executions = result.Result?.List ?? new List<BybitUserTradeItem>();
        var trades = new List<IUserTrade>(executions.Count);
        foreach (var execution in executions)
        {
            var trade = ConvertToUserTrade(execution);
            if (trade is not null)
                trades.Add(trade);
        }

        // An empty cursor from the server is turned into null, so a paging loop can stop on null
        // alone.
        var nextCursor = string.IsNullOrEmpty(result.Result?.NextPageCursor)
            ? null
            : result.Result!.NextPageCursor;

        Logger.LogDebug(
            "GetTradeHistoryByCursor symbol={Symbol}, hadInputCursor={HasCursor}, tradesReceived={Count}, hasNextCursor={HasNext}",
            symbol,
            cursor != null,
            trades.Count,
            nextCursor != null);

        return (trades, nextCursor);
    }
}
