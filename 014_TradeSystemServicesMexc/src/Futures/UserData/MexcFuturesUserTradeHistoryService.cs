/*
 * Fetches the signed-in account's MEXC futures trades over a clamped time window and maps them to
 * IUserTrade records. GetTradeHistory loads credentials, resolves one symbol (either the
 * normalized caller symbol or the fixed result of DiscoverQuoteAssets), pages through it with
 * FetchTradesForSymbol, then converts each DTO using contract metadata. FetchTradesForSymbol
 * detects whether the endpoint wants millisecond or second timestamps and stores the answer in a
 * static field shared by every instance, so later calls skip detection. FetchTradesInner builds
 * the query and calls the base class's GetSigned.
 */
using App.Market.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Futures.UserData.Dto;

namespace TradeSystem.Services.Mexc.Futures.UserData;

/// <summary>
/// Retrieves MEXC futures user trade history via signed REST API.
/// </summary>
public sealed class MexcFuturesUserTradeHistoryService
    : BaseMexcFuturesSignedHttpService, IUserTradeHistoryService
{
    /// <summary>
    /// Suffixes tried in order by NormalizeMexcSymbol; the first entry also forms the BTC_USDT
    /// probe symbol in DiscoverQuoteAssets.
    /// </summary>
    private static readonly string[] s_quoteAssets = { "USDT", "USD", "BTC", "ETH", "BNB", "USDC" };

    // Timestamp divisor accepted by the trade endpoint: 0 = not yet detected, 1 = milliseconds, 1000 = seconds.
    private static int s_timeDivisor;

    private readonly ICredentialStorage _credentialStorage;
    private readonly MexcFuturesContractMetadataCache _metadataCache;

    protected override string MarketTypeLabel => "Futures";

    public string ExchangeId => ExchangeIds.Mexc;

    public MarketType MarketType => MarketType.Futures;

    /// <summary>
    /// A null or empty symbol is accepted because GetTradeHistory falls back to
    /// DiscoverQuoteAssets.
    /// </summary>
    public bool RequiresSymbol => false;

    public MexcFuturesUserTradeHistoryService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        MexcFuturesContractMetadataCache metadataCache,
        ILogger<MexcFuturesUserTradeHistoryService> logger,
        TradeSystem.Abstractions.Exchange.IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _metadataCache = metadataCache;
    }

    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        Logger.LogInformation("Fetching trade history, symbol={Symbol}, limit={Limit}", symbol ?? "ALL", limit);

        try
        {
            var credentials = await _credentialStorage.Get(ExchangeId).ConfigureAwait(false);

            // Missing credentials yield an empty list rather than an exception, so callers cannot
            // tell this apart from an account with no trades.
            if (credentials == null)
            {
                Logger.LogWarning("No credentials found, returning empty trade history");
                return Array.Empty<IUserTrade>();
            }

            // MEXC endpoint constraints: limit=100, window max=90 days
            var pageSize = Math.Min(limit, 100);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var effectiveEndTime = endTime ?? now;
            // 89 days is 7,689,600,000 ms; the start is pulled forward to at most this far before
            // the end, and a start after the end collapses to the end, giving an empty range.
            var maxRangeMs = 89L * 24 * 60 * 60 * 1000; // 89 days, inside the 90-day MEXC limit
            var effectiveStartTime = startTime ?? (effectiveEndTime - maxRangeMs);
            if (effectiveStartTime < effectiveEndTime - maxRangeMs)
                effectiveStartTime = effectiveEndTime - maxRangeMs;
            if (effectiveStartTime > effectiveEndTime)
                effectiveStartTime = effectiveEndTime;

            // When symbol is null, discover the symbols to query
            IReadOnlyList<string> quoteAssets;
            if (string.IsNullOrEmpty(symbol))
            {
                quoteAssets = await DiscoverQuoteAssets(effectiveStartTime, effectiveEndTime, credentials).ConfigureAwait(false);
            }
            else
            {
                quoteAssets = new[] { NormalizeMexcSymbol(symbol) };
            }

            var allTrades = new List<MexcFuturesUserTradeDto>();
            // Fetch symbols one after another, each page by page until a short page or the limit.
            foreach (var quoteAsset in quoteAssets)
                for (var pageNum = 1; allTrades.Count < limit; pageNum++)
                {
                    var page = await FetchTradesForSymbol(quoteAsset, pageNum, pageSize, effectiveStartTime, effectiveEndTime, credentials).ConfigureAwait(false);
                    allTrades.AddRange(page.Take(limit - allTrades.Count));
                    if (page.Count < pageSize) break;
                }

            var allTradesList = new List<IUserTrade>(allTrades.Count);
            foreach (var dto in allTrades)
            {
                // Entries without a symbol or with non-positive volume are dropped, so the result
                // can be shorter than the fetched count.
                if (string.IsNullOrEmpty(dto.Symbol)) continue;
                if (dto.Volume <= 0) continue;

                // MEXC side: 1=openLong, 2=closeShort, 3=openShort, 4=closeLong
                var side = dto.Side switch
                {
                    1 or 2 => OrderSide.Buy,
                    3 or 4 => OrderSide.Sell,
                    _ => OrderSide.Buy
                };

                // Volume is in contracts; e.g. volume 5 with contract size 0.0001 gives a quantity
                // of 0.0005.
                var meta = _metadataCache.GetOrDefault(dto.Symbol);
                var quantity = dto.Volume * meta.ContractSize;

                allTradesList.Add(new UserTrade(
                    dto.Symbol,
                    MexcIdConverter.ParseOrderId(dto.Id),
                    MexcIdConverter.ParseOrderId(dto.OrderId),
                    side,
                    dto.Price,
                    quantity,
                    dto.RealizedPnl,
                    dto.Fee,
                    dto.FeeCurrency ?? "USDT",
                    dto.CreateTime,
                    !dto.IsTaker
                ));
            }

            Logger.LogInformation("Trade history fetched: {Count} trades", allTradesList.Count);
            return allTradesList;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to fetch trade history");
            throw;
        }
    }

    /// <summary>
    /// Sends a one-trade probe for BTC_USDT over the window; whether the probe returns trades,
    /// returns none or throws, the result is the single symbol BTC_USDT, and a probe failure is
    /// only logged at debug level.
    /// </summary>
    private async Task<IReadOnlyList<string>> DiscoverQuoteAssets(
        long startTime, long endTime, ExchangeCredentials credentials)
    {
        try
        {
            // 1 page limit=1 for discovery
            var testTrades = await FetchTradesForSymbol(
                $"BTC_{s_quoteAssets[0]}", 1, 1, startTime, endTime, credentials).ConfigureAwait(false);
            if (testTrades.Count == 0)
            {
                // If BTC_USDT returns nothing, just use USDT as primary
                return new[] { "BTC_USDT" };
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Quote asset discovery failed, using default USDT");
        }

        return new[] { "BTC_USDT" };
    }

    private Task<List<MexcFuturesHistoryOrderDto>> FetchHistoryOrdersPage(
        int pageNum, long startTime, long endTime, int timeDivisor, ExchangeCredentials credentials)
    {
        var query = $"states=3&category=1&page_num={pageNum}" +
            $"&page_size={100}" +
            $"&start_time={startTime / timeDivisor}&end_time={endTime / timeDivisor}";
        return GetSigned<List<MexcFuturesHistoryOrderDto>>("/api/v1/private/order/list/history_orders", query, credentials);
    }

    /// <summary>
    /// A stored divisor of 1 or 1000 is used directly; on error 6003 it is reset to 0 and the error
    /// is rethrown, so this call fails and the next call runs detection again.
    /// </summary>
    private async Task<List<MexcFuturesUserTradeDto>> FetchTradesForSymbol(
        string symbol, int pageNum, int pageSize, long startTime, long endTime, ExchangeCredentials credentials)
    {
        var timeDivisor = Volatile.Read(ref s_timeDivisor);
        if (timeDivisor != 0)
        {
            try
            {
                return await FetchTradesInner(symbol, pageNum, pageSize, startTime, endTime, timeDivisor, credentials).ConfigureAwait(false);
            }
            catch (MexcFuturesApiException ex) when (ex.Code == 6003)
            {
                Volatile.Write(ref s_timeDivisor, 0);
                Logger.LogWarning("Trade history: error {Code} with the detected timestamp unit, resetting detection.", ex.Code);
                throw;
            }
        }

        // Detection tries milliseconds first and records 1 on success; only error 6003 moves on to
        // seconds, and any other error propagates with the divisor still 0.
        try
        {
            var trades = await FetchTradesInner(symbol, pageNum, pageSize, startTime, endTime, 1, credentials).ConfigureAwait(false);
            Volatile.Write(ref s_timeDivisor, 1);
            Logger.LogInformation("Trade history: millisecond timestamps accepted.");
            return trades;
        }
        catch (MexcFuturesApiException ex) when (ex.Code == 6003)
        {
            Logger.LogInformation("Trade history: error {Code} with millisecond timestamps, retrying with seconds.", ex.Code);
        }

        // If the seconds attempt also fails, its exception escapes and the divisor stays 0;
        // success records 1000 for all instances.
        var retry = await FetchTradesInner(symbol, pageNum, pageSize, startTime, endTime, 1000, credentials).ConfigureAwait(false);
        Volatile.Write(ref s_timeDivisor, 1000);
        Logger.LogInformation("Trade history: second timestamps accepted.");
        return retry;
    }

    /// <summary>
    /// Integer division truncates: with divisor 1000, 1,234,567,890,123 ms becomes 1,234,567,890.
    /// </summary>
    private Task<List<MexcFuturesUserTradeDto>> FetchTradesInner(
        string symbol, int pageNum, int pageSize, long startTime, long endTime, int timeDivisor, ExchangeCredentials credentials)
    {
        var query = $"symbol={symbol}" +
            $"&page_num={pageNum}&page_size={pageSize}" +
            $"&start_time={startTime / timeDivisor}&end_time={endTime / timeDivisor}";
        return GetSigned<List<MexcFuturesUserTradeDto>>("/api/v1/private/order/list/order_deals", query, credentials);
    }

    /// <summary>
    /// Symbols already containing an underscore are returned unchanged, without uppercasing;
    /// otherwise the uppercased symbol is split before the first matching quote suffix, so
    /// "btcusdt" becomes "BTC_USDT".
    /// </summary>
    private static string NormalizeMexcSymbol(string symbol)
    {
        if (symbol.Contains('_')) return symbol;
        var upper = symbol.ToUpperInvariant();
        foreach (var q in s_quoteAssets)
        {
            // The length check stops a bare quote such as "USDT" from becoming "_USDT"; a symbol
            // with no matching suffix is returned uppercased.
            if (upper.EndsWith(q, StringComparison.Ordinal) && upper.Length > q.Length)
                return upper[..^q.Length] + "_" + q;
        }
        return upper;
    }
}
