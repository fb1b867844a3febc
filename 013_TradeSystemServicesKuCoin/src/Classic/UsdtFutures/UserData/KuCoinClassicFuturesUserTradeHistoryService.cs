/*
 * Fetches the account's futures fills within a time window of at most seven days, optionally for
 * one symbol, and returns them as user trades. GetTradeHistory settles the window and calls
 * FetchPage page by page until it reaches the limit, the reported page count or 10 pages.
 * FetchPage builds the query and loads contract sizes when a page has entries. It converts
 * contract counts to coin quantities and registers each fill's order id with the shared order
 * registry to get a numeric order id. Missing or invalid credentials give an empty list.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.UserData;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.UserData
{
    /// <summary>
    /// Сделки линейных фьючерсов KuCoin — GET /api/v1/fills (окно запроса не более 7 дней).
    /// Размер fill в контрактах → монеты умножением на multiplier контракта.
    /// </summary>
    public sealed class KuCoinClassicFuturesUserTradeHistoryService : IUserTradeHistoryService
    {
        private const string Path = "/api/v1/fills";
        private static readonly TimeSpan MaxWindow = TimeSpan.FromDays(7);
        private const int MaxPageSize = 1000;

        private readonly KuCoinAuthenticatedHttpService _http;
        private readonly ICredentialStorage _credentialStorage;
        private readonly KuCoinContractSizeCache _contractSizes;
        private readonly KuCoinClassicOrderRegistry _registry;
        private readonly ILogger<KuCoinClassicFuturesUserTradeHistoryService> _logger;

        public string ExchangeId => "KuCoin";
        public MarketType MarketType => MarketType.Futures;
        public bool RequiresSymbol => false;

        public KuCoinClassicFuturesUserTradeHistoryService(
            KuCoinAuthenticatedHttpService http,
            ICredentialStorage credentialStorage,
            KuCoinContractSizeCache contractSizes,
            KuCoinClassicOrderRegistry registry,
            ILogger<KuCoinClassicFuturesUserTradeHistoryService> logger)
        {
            _http = http;
            _credentialStorage = credentialStorage;
            _contractSizes = contractSizes;
            _registry = registry;
            _logger = logger;
        }

        public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
            string? symbol = null, long? startTime = null, long? endTime = null, int limit = 500)
        {
            var credentials = await _credentialStorage.Get(ExchangeId).ConfigureAwait(false);
            if (credentials is null || !credentials.IsValid)
                return Array.Empty<IUserTrade>();

            long endMs = endTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Without startTime, the window is the seven days before endMs. A wider range is cut
            // from the start: a ten-day request keeps only the last 604,800,000 ms before endMs.
            long startMs = startTime ?? endMs - (long)MaxWindow.TotalMilliseconds;
            if (endMs - startMs > (long)MaxWindow.TotalMilliseconds)
                startMs = endMs - (long)MaxWindow.TotalMilliseconds;

            var all = new List<IUserTrade>();
            // Ограничиваем число страниц, чтобы большой totalPage не зациклил пагинацию.
            for (int page = 1; page <= 10 && all.Count < limit; page++)
            {
                // Each page asks for at most min(1000, limit) fills, and paging ends on an empty
                // page or once the page number reaches totalPages. The method takes no token, so
                // CancellationToken.None is passed down.
                var (trades, totalPages) = await FetchPage(
                    credentials, symbol, startMs, endMs, page, Math.Min(MaxPageSize, limit), CancellationToken.None)
                    .ConfigureAwait(false);
                all.AddRange(trades);
                if (page >= totalPages || trades.Count == 0)
                    break;
            }

            _logger.LogInformation(
                "[Service] [KuCoin] [Futures] [TradeHistory] Symbol={Symbol}: получено сделок {Count}",
                symbol ?? "ALL", all.Count);
            return all;
        }

        /// <summary>
        /// Returns one page of mapped fills together with the totalPage the exchange reports. A
        /// response without a list gives no trades and 0 pages, which ends paging in
        /// GetTradeHistory.
        /// </summary>
        private async Task<(IReadOnlyList<IUserTrade> Trades, int TotalPages)> FetchPage(
            Core.Credentials.ExchangeCredentials credentials, string? symbol,
            long startMs, long endMs, int page, int pageSize, CancellationToken ct)
        {
            var query = new Dictionary<string, string>
            {
                ["startAt"] = startMs.ToString(CultureInfo.InvariantCulture),
                ["endAt"] = endMs.ToString(CultureInfo.InvariantCulture),
                ["currentPage"] = page.ToString(CultureInfo.InvariantCulture),
                ["pageSize"] = pageSize.ToString(CultureInfo.InvariantCulture),
            };
            if (!string.IsNullOrEmpty(symbol))
                query["symbol"] = symbol!;

            using var doc = await _http.GetAsync(Path, query, credentials, ct).ConfigureAwait(false);
            var data = doc.RootElement;
            if (!KuCoinJson.TryGetList(data, out var items))
                return (Array.Empty<IUserTrade>(), 0);

            if (items.GetArrayLength() > 0)
                await _contractSizes.EnsureLoadedAsync(ct).ConfigureAwait(false);

            var trades = new List<IUserTrade>(items.GetArrayLength());
            foreach (var f in items.EnumerateArray())
            {
                string exchSymbol = KuCoinJson.ReadString(f, "symbol");
                long id = KuCoinClassicIds.ToLong(KuCoinJson.ReadString(f, "tradeId"));
                decimal price = KuCoinJson.ReadDecimalOrDefault(f, "price");
                decimal contracts = KuCoinJson.ReadDecimalOrDefault(f, "size");
                // Skips fills that lack a symbol, a positive numeric trade id, a positive price or
                // a positive size.
                if (string.IsNullOrEmpty(exchSymbol) || id <= 0 || price <= 0m || contracts <= 0m)
                    continue;

                // Registering with a null clientOid still yields a numeric order id for the
                // exchange order id, from the same registry the open-orders loader uses.
                long liveOrderId = _registry.Register(KuCoinJson.ReadString(f, "orderId"), null);
                var side = string.Equals(KuCoinJson.ReadString(f, "side"), "sell", StringComparison.OrdinalIgnoreCase)
                    ? OrderSide.Sell : OrderSide.Buy;
                // For example, 3 contracts at multiplier 0.1 give 0.3 coins.
                decimal quantityBase = contracts * _contractSizes.GetOrDefault(exchSymbol);
                // The fee is kept as a magnitude whatever its sign in the response, and a missing
                // fee currency is reported as USDT.
                decimal fee = Math.Abs(KuCoinJson.ReadDecimalOrDefault(f, "fee"));
                string feeAsset = KuCoinJson.ReadString(f, "feeCurrency") ?? "USDT";
                // The trade time falls back from tradeTime to createdAt, and then to 0.
                long time = KuCoinJson.ReadUnixMs(f, "tradeTime", out var tt)
                    ? tt
                    : KuCoinJson.ReadUnixMs(f, "createdAt", out var ct2) ? ct2 : 0L;
                bool isMaker = string.Equals(KuCoinJson.ReadString(f, "liquidity"), "maker", StringComparison.OrdinalIgnoreCase);

                trades.Add(new KuCoinUserTrade(
                    exchSymbol, id, liveOrderId, side, price, quantityBase, 0m, fee, feeAsset, time, isMaker));
            }

            // totalPage is narrowed to int for the page comparison in GetTradeHistory.
            KuCoinJson.ReadInt64(data, "totalPage", out var totalPages);
            return (trades, (int)totalPages);
        }
    }
}
