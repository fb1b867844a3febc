/*
 * Reads the account's Classic Spot fills for one symbol and maps each row to a KuCoinUserTrade.
 * GetTradeHistory calls FetchPage in a loop, passing each page's lastId back as the cursor. The
 * loop stops at the requested limit, on a short or cursor-less page, or after ten pages.
 * GetTradeHistoryByCursor returns a single page and its cursor to callers that page on their own.
 * FetchPage builds the query, drops incomplete rows and turns order ids into long ids through the
 * shared order registry.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.UserData;

namespace TradeSystem.Services.KuCoin.Classic.Spot.UserData;

/// <summary>
/// Сервис истории пользовательских сделок KuCoin Classic Spot.
/// Endpoint: GET /api/v1/hf/fills.
/// Пагинация — курсор lastId (до 100 на страницу). symbol обязателен у Classic HF.
/// </summary>
public sealed class KuCoinClassicSpotUserTradeHistoryService : IUserTradeHistoryService {
    private const string Path = "/api/v1/hf/fills";
    /// <summary>
    /// Upper bound on rows per request. Both public methods cap their page size to it.
    /// </summary>
    private const int MaxLimit = 100;

    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly KuCoinClassicOrderRegistry _registry;
    private readonly ILogger<KuCoinClassicSpotUserTradeHistoryService> _logger;

    public string ExchangeId => KuCoinExchange.Id;
    public MarketType MarketType => MarketType.Spot;
    public bool RequiresSymbol => true;

    public KuCoinClassicSpotUserTradeHistoryService(
        KuCoinAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        KuCoinClassicOrderRegistry registry,
        ILogger<KuCoinClassicSpotUserTradeHistoryService> logger) {
        _http = http;
        _credentialStorage = credentialStorage;
        _registry = registry;
        _logger = logger;
    }

    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500) {
        // Classic HF требует symbol (v2 — без symbol).
        if (string.IsNullOrEmpty(symbol)) {
            // Without a symbol, the method returns empty before reading credentials or making any
            // request.
            _logger.LogWarning("[Service] [KuCoin] [Spot] [TradeHistory] Запрос без symbol — у Classic HF он обязателен");
            return Array.Empty<IUserTrade>();
        }

        var credentials = await _credentialStorage.Get(KuCoinExchange.Id).ConfigureAwait(false);
        if (credentials == null || !credentials.IsValid) return Array.Empty<IUserTrade>();

        var all = new List<IUserTrade>();
        string? cursor = null;
        int page = 0;

        // At most ten pages of up to 100 rows are fetched, so no more than 1000 trades come back.
        // With the default limit of 500, five full pages are enough.
        while (page < 10 && all.Count < limit) { // защитный лимит
            // The last page shrinks to what is still needed. A limit of 250 asks for 100, 100 and
            // then 50.
            int pageSize = Math.Min(MaxLimit, limit - all.Count);
            var (items, nextCursor) = await FetchPage(credentials, symbol, startTime, endTime, cursor, pageSize,
                CancellationToken.None).ConfigureAwait(false);
            all.AddRange(items);

            // A null cursor or a page shorter than requested ends the loop.
            if (nextCursor == null || items.Count < pageSize) break; // последняя страница
            cursor = nextCursor;
            page++;
        }

        _logger.LogInformation("[Service] [KuCoin] [Spot] [TradeHistory] {Symbol}: получено сделок {Count}",
            symbol, all.Count);
        return all;
    }

    public async Task<(IReadOnlyList<IUserTrade> Trades, string? NextCursor)> GetTradeHistoryByCursor(
        string symbol, string? cursor, int limit) {
        var credentials = await _credentialStorage.Get(KuCoinExchange.Id).ConfigureAwait(false);
        if (credentials == null || !credentials.IsValid)
            return (Array.Empty<IUserTrade>(), null);

        // The limit is capped at MaxLimit, and this path sends no time range.
        return await FetchPage(credentials, symbol, null, null, cursor, Math.Min(limit, MaxLimit),
            CancellationToken.None).ConfigureAwait(false);
    }

    private async Task<(IReadOnlyList<IUserTrade> Trades, string? NextCursor)> FetchPage(
        TradeSystem.Core.Credentials.ExchangeCredentials credentials,
        string symbol, long? startTime, long? endTime,
        string? cursor, int limit, CancellationToken ct) {

        var query = new Dictionary<string, string> {
            ["symbol"] = symbol,
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture)
        };
        // Times are sent as invariant-culture numbers, unchanged, as startAt and endAt.
        if (startTime.HasValue) query["startAt"] = startTime.Value.ToString(CultureInfo.InvariantCulture);
        if (endTime.HasValue)   query["endAt"]   = endTime.Value.ToString(CultureInfo.InvariantCulture);
        // The first page sends no lastId. Later pages send the cursor returned by the page before.
        if (!string.IsNullOrEmpty(cursor)) query["lastId"] = cursor;

        using var document = await _http.GetAsync(Path, query, credentials, ct).ConfigureAwait(false);

        var root = document.RootElement;
        // A reply without a readable list gives no trades and a null cursor, which ends paging.
        if (!KuCoinJson.TryGetList(root, out var items))
            return (Array.Empty<IUserTrade>(), null);

        var trades = new List<IUserTrade>(items.GetArrayLength());
        foreach (var row in items.EnumerateArray()) {
            var symbolStr = KuCoinJson.ReadString(row, "symbol");
            var tradeId = KuCoinClassicIds.ToLong(KuCoinJson.ReadString(row, "tradeId"));
            var price = KuCoinJson.ReadDecimalOrDefault(row, "price");
            var amount = KuCoinJson.ReadDecimalOrDefault(row, "size");
            // Rows are skipped for an empty symbol, a trade id that converts to zero or below, or
            // a non-positive price or size.
            if (string.IsNullOrEmpty(symbolStr) || tradeId <= 0 || price <= 0 || amount <= 0) continue;

            var orderId = KuCoinJson.ReadString(row, "orderId");
            var sideStr = KuCoinJson.ReadString(row, "side");
            // The fee is stored as its absolute value.
            var fee = Math.Abs(KuCoinJson.ReadDecimalOrDefault(row, "fee"));
            var feeCurrency = KuCoinJson.ReadString(row, "feeCurrency") ?? string.Empty;
            var liquidity = KuCoinJson.ReadString(row, "liquidity");
            // Время сделки: REST createdAt (мс), при отсутствии — 0.
            var timestamp = KuCoinJson.ReadUnixMs(row, "createdAt", out var ms) ? ms : 0;

            // The string order id is registered without a clientOid to get its long id. Total is
            // left at 0. IsMaker is true only when liquidity is "maker".
            trades.Add(new KuCoinUserTrade(
                Symbol: symbolStr,
                Id: tradeId,
                OrderId: _registry.Register(orderId, null),
                Side: string.Equals(sideStr, "sell", StringComparison.OrdinalIgnoreCase) ? OrderSide.Sell : OrderSide.Buy,
                Price: price,
                Amount: amount,
                Total: 0,
                Fee: fee,
                FeeAsset: feeCurrency,
                Timestamp: timestamp,
                IsMaker: string.Equals(liquidity, "maker", StringComparison.OrdinalIgnoreCase)
            ));
        }

        // Следующая страница только если текущая полная И lastId > 0.
        string? nextCursor = trades.Count >= limit
            && KuCoinJson.ReadInt64(root, "lastId", out var lastId) && lastId > 0
            ? lastId.ToString(CultureInfo.InvariantCulture)
            : null;

        // Skipped rows lower trades.Count. A full page of 100 with one invalid row counts 99,
        // which is below the limit, so the cursor is null and paging stops.
        return (trades, nextCursor);
    }
}
