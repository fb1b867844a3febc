/*
 * Fetches a user's Bitget spot fills through signed REST calls and maps them into IUserTrade
 * objects. Both public methods read credentials from ICredentialStorage, cap the page size at
 * MaxLimit, build a query string and call the inherited GetSigned on the fills endpoint. The raw
 * DTO list then goes to MapFills, which drops records that MapFill cannot use. GetTradeHistory
 * filters by an optional time window. GetTradeHistoryByCursor pages by trade id and returns the
 * cursor to pass on the next call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Balances;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Common;

namespace TradeSystem.Services.Bitget.Spot.UserData
{
    /// <summary>
    /// Bitget 현물 체결 내역 조회 서비스 (IUserTradeHistoryService 구현)
    /// </summary>
    public sealed class BitgetSpotUserTradeHistoryService : BitgetAuthenticatedHttpService, IUserTradeHistoryService
    {
        /// <summary>
        /// Serves as both the default limit and the upper cap applied through Math.Min in both
        /// public methods.
        /// </summary>
        private const int MaxLimit = 500;

        private readonly ICredentialStorage _credentialStorage;

        protected override string MarketTypeLabel => "SPOT";

        public string ExchangeId => BitgetConstants.ExchangeId;

        public MarketType MarketType => MarketType.Spot;

        /// <summary>
        /// Both methods enforce this: GetTradeHistory returns an empty list for a missing symbol,
        /// while GetTradeHistoryByCursor throws.
        /// </summary>
        public bool RequiresSymbol => true;

        public BitgetSpotUserTradeHistoryService(
            System.Net.Http.HttpClient httpClient,
            ICredentialStorage credentialStorage,
            ILogger<BitgetSpotUserTradeHistoryService> logger,
            IServerTimeSynchronizer timeSynchronizer)
            : base(httpClient, logger, timeSynchronizer)
        {
            _credentialStorage = credentialStorage;
        }

        /// <summary>
        /// GET /api/v2/spot/trade/fills
        /// symbol 필수. limit 최대 500 (기본).
        /// </summary>
        public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
            string? symbol = null,
            long? startTime = null,
            long? endTime = null,
            int limit = MaxLimit)
        {
            Logger.LogInformation("Bitget 현물 체결(fills) 요청. symbol={Symbol}, limit={Limit}",
                symbol ?? "(전체-90일)", limit);

            // The request log above still runs first, so an empty-symbol call appears in the logs
            // before it returns without any network call.
            if (string.IsNullOrEmpty(symbol))
            {
                Logger.LogWarning("Bitget 현물 체결 서비스는 symbol(심볼별)만 지원합니다. 빈값 → 빈 배열 반환");
                return Array.Empty<IUserTrade>();
            }

            var credentials = await _credentialStorage.Get(BitgetConstants.ExchangeId).ConfigureAwait(false);
            // Missing or invalid credentials yield an empty result instead of an exception, so an
            // empty list can mean either no fills or no credentials.
            if (credentials == null || !credentials.IsValid)
            {
                Logger.LogWarning("Bitget API 인증 정보가 없습니다. 체결 내역 조회 중단");
                return Array.Empty<IUserTrade>();
            }

            try
            {
                // Only the upper bound is enforced: 1000 becomes 500, 50 stays 50, and smaller or
                // negative values pass through unchanged.
                var actualLimit = Math.Min(limit, MaxLimit);
                var query = $"symbol={symbol}&limit={actualLimit}";
                // Time bounds are added only when supplied and are sent as the raw numbers the
                // caller passed.
                if (startTime.HasValue) query += $"&startTime={startTime.Value}";
                if (endTime.HasValue) query += $"&endTime={endTime.Value}";

                var response = await GetSigned<List<BitgetSpotOrderDetail>>(
                    "/api/v2/spot/trade/fills",
                    query,
                    credentials).ConfigureAwait(false);

                var result = MapFills(response.Data);

                Logger.LogInformation("{Count}개의 Bitget 현물 체결 수신", result.Count);
                return result;
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown with its stack intact, so network and
                // server failures still reach the caller.
                Logger.LogError(ex, "Bitget 현물 체결 조회 실패");
                throw;
            }
        }

        public async Task<(IReadOnlyList<IUserTrade> Trades, string? NextCursor)> GetTradeHistoryByCursor(
            string symbol,
            string? cursor,
            int limit)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                // Unlike GetTradeHistory, a missing symbol is treated here as a caller error.
                throw new ArgumentException("Bitget 체결 조회는 symbol이 필수입니다.", nameof(symbol));
            }

            var credentials = await _credentialStorage.Get(BitgetConstants.ExchangeId).ConfigureAwait(false);
            if (credentials == null || !credentials.IsValid)
            {
                Logger.LogWarning("Bitget API 인증 정보가 없습니다. 체결 커서 조회 중단");
                return (Array.Empty<IUserTrade>(), null);
            }

            var actualLimit = Math.Min(limit, MaxLimit);
            var query = $"symbol={symbol}&limit={actualLimit}";
            // Passing back the nextCursor from the previous call asks only for fills with ids
            // below the smallest id already returned.
            if (!string.IsNullOrEmpty(cursor))
            {
                query += $"&idLessThan={cursor}";
            }

            var response = await GetSigned<List<BitgetSpotOrderDetail>>(
                "/api/v2/spot/trade/fills",
                query,
                credentials).ConfigureAwait(false);

            var trades = MapFills(response.Data);

            string? nextCursor = null;
            // Only a full page suggests more fills. The server page size is checked, since
            // unmappable records are dropped from the mapped list.
            var rawCount = response.Data?.Count ?? 0;
            // With limit 100, if the server returns 100 records and 3 are dropped, the raw count
            // of 100 still counts as a full page, and the smallest of the 97 mapped ids becomes
            // the cursor.
            if (rawCount >= actualLimit)
            {
                var minId = long.MaxValue;
                for (int i = 0; i < trades.Count; i++)
                {
                    // Ids of zero or below are ignored. If no mapped trade has a positive id,
                    // minId stays at long.MaxValue, no cursor is returned, and paging ends even
                    // after a full page.
                    if (trades[i].TradeId > 0 && trades[i].TradeId < minId)
                    {
                        minId = trades[i].TradeId;
                    }
                }

                if (minId != long.MaxValue)
                {
                    nextCursor = minId.ToString(CultureInfo.InvariantCulture);
                }
            }

            Logger.LogDebug("Bitget 현물 체결 커서 조회 완료. symbol={Symbol}, cursorProvided={HasCursor}, count={Count}, nextCursorPresent={HasNext}",
                symbol, cursor != null, trades.Count, nextCursor != null);

            return (trades, nextCursor);
        }

        private static List<IUserTrade> MapFills(List<BitgetSpotOrderDetail>? dtos)
        {
            // Callers always get a list, never null, so the count and loop code after this needs
            // no null checks.
            if (dtos == null || dtos.Count == 0) return new List<IUserTrade>(0);
            var result = new List<IUserTrade>(dtos.Count);
            foreach (var dto in dtos)
            {
                var t = MapFill(dto);
                if (t != null) result.Add(t);
            }
            return result;
        }

        private static IUserTrade? MapFill(BitgetSpotOrderDetail dto)
        {
            // A record with no symbol or no id, or with an id that is not an integer, cannot be
            // identified and is dropped.
            if (string.IsNullOrEmpty(dto.Symbol) || string.IsNullOrEmpty(dto.TradeId)) return null;

            if (!long.TryParse(dto.TradeId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tradeId))
                return null;

            long orderId = 0;
            if (!string.IsNullOrEmpty(dto.OrderId))
                long.TryParse(dto.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out orderId);

            var price = ParseDecimal(dto.PriceAvg);
            var quantity = ParseDecimal(dto.Size);
            if (quantity <= 0 || price <= 0) return null; // 체결 수량/가격이 없는 레코드는 제외

            // side: "buy"/"sell" → OrderSide
            var side = dto.Side switch
            {
                BitgetConstants.OrderStatus.Buy => OrderSide.Buy,
                BitgetConstants.OrderStatus.Sell => OrderSide.Sell,
                _ => OrderSide.Buy
            };

            // tradeScope: "taker" / "maker" → IsMaker
            var isMaker = string.Equals(dto.TradeScope, BitgetConstants.Spot.TradeScopeMaker, StringComparison.OrdinalIgnoreCase);

            // 수수료: feeDetail의 totalFee/feeCoin
            decimal commission = 0;
            string commissionAsset = string.Empty;
            if (dto.FeeDetail != null)
            {
                // The absolute value makes the commission non-negative whatever sign the fee is
                // reported with; for example, "-0.12" becomes 0.12.
                commission = Math.Abs(ParseDecimal(dto.FeeDetail.TotalFee));
                commissionAsset = dto.FeeDetail.FeeCoin ?? string.Empty;
            }

            var time = ParseLong(dto.UTime);
            // uTime takes priority, cTime is the fallback, and the time is 0 when neither parses.
            if (time == 0) time = ParseLong(dto.CTime);

            return new SpotUserTrade(
                symbol: dto.Symbol,
                tradeId: tradeId,
                orderId: orderId,
                side: side,
                price: price,
                quantity: quantity,
                commission: commission,
                commissionAsset: commissionAsset,
                time: time,
                isMaker: isMaker);
        }

        /// <summary>
        /// Same rules as the helper in SpotAccountMapper: null, empty or unparseable text gives 0,
        /// and NumberStyles.Any accepts input such as "1,234.5" as 1234.5 under the invariant
        /// culture.
        /// </summary>
        private static decimal ParseDecimal(string? str)
        {
            if (string.IsNullOrEmpty(str)) return 0m;
            return decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }

        private static long ParseLong(string? str)
        {
            if (string.IsNullOrEmpty(str)) return 0;
            return long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
