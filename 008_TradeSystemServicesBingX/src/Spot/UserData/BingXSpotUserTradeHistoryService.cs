/*
 * Loads the user's spot trade history from the signed BingX myTrades REST endpoint and maps each
 * fill to a core trade. Both public queries build a parameter dictionary, clamp the limit into
 * 1..1000 and hand it to FetchTrades. FetchTrades reads the BingX credentials, calls the signed
 * GET of the base class and converts the fills, dropping invalid rows. The time-range query
 * requires a symbol and keeps the response order, while the fromId query sorts the result by trade
 * id ascending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;
using TradeSystem.Services.BingX.Spot.UserData.Dto;

namespace TradeSystem.Services.BingX.Spot.UserData
{
    /// <summary>
    /// Сервис истории сделок BingX Spot. Источник — подписанный REST `/openApi/spot/v1/trade/myTrades`.
    /// Параметры: symbol (обязательный), fromId, startTime, endTime, limit (до 1000).
    /// </summary>
    public sealed class BingXSpotUserTradeHistoryService
        : BingXAuthenticatedHttpService, IUserTradeHistoryService
    {
        private const string MyTradesEndpoint = "/openApi/spot/v1/trade/myTrades";
        /// <summary>
        /// Upper bound for limit: a request for 5000 is sent as 1000, and one for 0 or less as 1.
        /// </summary>
        private const int    MaxLimit = 1000;

        private readonly ICredentialStorage _credentialStorage;

        protected override string MarketTypeLabel => "Spot";

        public string ExchangeId => "BingX";

        public MarketType MarketType => MarketType.Spot;

        /// <summary>
        /// Tells callers that GetTradeHistory rejects a missing symbol.
        /// </summary>
        public bool RequiresSymbol => true;

        public BingXSpotUserTradeHistoryService(
            HttpClient httpClient,
            ICredentialStorage credentialStorage,
            ILogger<BingXSpotUserTradeHistoryService> logger,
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
            // A null or empty symbol throws ArgumentException before any credentials are read or
            // any request is made.
            if (string.IsNullOrEmpty(symbol))
            {
                throw new ArgumentException("BingX Spot myTrades требует symbol", nameof(symbol));
            }

            Logger.LogInformation(
                "[Service] [BingX] [Spot] [TradeHistory] Запрос истории: Symbol={Symbol}, Limit={Limit}",
                symbol, limit);

            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["limit"]  = Math.Clamp(limit, 1, MaxLimit).ToString()
            };

            // Each time bound is sent only when supplied; with neither, the range is left to the
            // exchange.
            if (startTime.HasValue) parameters["startTime"] = startTime.Value.ToString();
            if (endTime.HasValue)   parameters["endTime"]   = endTime.Value.ToString();

            return await FetchTrades(parameters);
        }

        public async Task<IReadOnlyList<IUserTrade>> GetTradeHistoryFromId(string symbol, long fromId, int limit)
        {
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["fromId"] = fromId.ToString(),
                ["limit"]  = Math.Clamp(limit, 1, MaxLimit).ToString()
            };

            var trades = await FetchTrades(parameters);
            // Sorted ascending by TradeId whatever the response order, so the last element holds
            // the highest id.
            return trades.OrderBy(t => t.TradeId).ToList();
        }

        private async Task<IReadOnlyList<IUserTrade>> FetchTrades(IReadOnlyDictionary<string, string> parameters)
        {
            // Credentials are looked up under the ExchangeId "BingX"; missing or invalid ones give
            // an empty list and a warning rather than an exception.
            var credentials = await _credentialStorage.Get(ExchangeId);

            if (credentials is null || !credentials.IsValid)
            {
                Logger.LogWarning(
                    "[Service] [BingX] [Spot] [TradeHistory] Нет валидных credentials — пустой результат");
                return Array.Empty<IUserTrade>();
            }

            // Request signing and the HTTP call are done by the base class.
            var responseData = await GetSigned<BingXSpotFillsData>(
                MyTradesEndpoint, parameters, credentials, default);

            // Absent data, absent fills and an empty fills list all end in an empty result.
            if (responseData.Data?.Fills is null || responseData.Data.Fills.Count == 0)
            {
                return Array.Empty<IUserTrade>();
            }

            var results = new List<IUserTrade>(responseData.Data.Fills.Count);
            foreach (var dto in responseData.Data.Fills)
            {
                // Fills rejected by FromDto are skipped, so the result can be shorter than the
                // response.
                var t = BingXSpotUserTrade.FromDto(dto);
                if (t is not null) results.Add(t);
            }

            return results;
        }
    }
}
