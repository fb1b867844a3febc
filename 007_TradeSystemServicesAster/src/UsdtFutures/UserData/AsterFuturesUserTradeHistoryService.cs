/*
 * Fetches the account's futures trade history for one symbol over a signed REST endpoint and maps
 * it to core trades. Both public methods look up stored Aster credentials and build a query
 * dictionary with the limit capped at 1000. They share QueryAsync, which sends the request,
 * deserializes an array response, sorts the trades by id and maps them. A missing symbol or
 * invalid credentials yield an empty list rather than an exception, and GetTradeHistory logs a
 * warning in those cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common;

namespace TradeSystem.Services.Aster.UsdtFutures.UserData
{
    /// <summary>
    /// История сделок Aster USDT-M Futures (GET /fapi/v3/userTrades, подписано).
    /// Обязателен symbol; лимит ≤ 1000 за запрос.
    /// </summary>
    public sealed class AsterFuturesUserTradeHistoryService : IUserTradeHistoryService
    {
        private const string Path = "/fapi/v3/userTrades";
        private const int MaxLimit = 1000;

        private readonly AsterAuthenticatedHttpService _http;
        private readonly ICredentialStorage _credentialStorage;
        private readonly ILogger<AsterFuturesUserTradeHistoryService> _logger;

        public string ExchangeId => "Aster";
        public MarketType MarketType => MarketType.Futures;
        /// <summary>
        /// Tells callers a symbol is mandatory; GetTradeHistory returns an empty list without one.
        /// </summary>
        public bool RequiresSymbol => true;

        public AsterFuturesUserTradeHistoryService(
            AsterAuthenticatedHttpService http,
            ICredentialStorage credentialStorage,
            ILogger<AsterFuturesUserTradeHistoryService> logger)
        {
            _http = http;
            _credentialStorage = credentialStorage;
            _logger = logger;
        }

        public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
            string? symbol = null,
            long? startTime = null,
            long? endTime = null,
            int limit = 500)
        {
            // Checked before the credentials, so a missing symbol causes no storage lookup.
            if (string.IsNullOrEmpty(symbol))
            {
                _logger.LogWarning("[Service] [Aster] [Futures] Символ обязателен для истории сделок");
                return Array.Empty<IUserTrade>();
            }

            // An absent result or one not marked valid stops the request before any HTTP call.
            var credentials = await _credentialStorage.Get("Aster").ConfigureAwait(false);
            if (credentials is not { IsValid: true })
            {
                _logger.LogWarning("[Service] [Aster] [Futures] Учётные данные не найдены — история сделок пропущена");
                return Array.Empty<IUserTrade>();
            }

            // Caps the requested count: a limit of 5000 is sent as 1000, while 200 is sent
            // unchanged.
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["limit"] = Math.Min(limit, MaxLimit).ToString()
            };
            // Time bounds are added only when given, as the raw numbers passed in.
            if (startTime.HasValue) parameters["startTime"] = startTime.Value.ToString();
            if (endTime.HasValue)   parameters["endTime"]   = endTime.Value.ToString();

            var result = await QueryAsync(parameters, credentials).ConfigureAwait(false);
            _logger.LogInformation("[Service] [Aster] [Futures] История сделок {Symbol}: {Count}", symbol, result.Count);
            return result;
        }

        /// <summary>
        /// Pages forward from a trade id. There is no symbol check here, and invalid credentials
        /// return an empty list without logging.
        /// </summary>
        public async Task<IReadOnlyList<IUserTrade>> GetTradeHistoryFromId(string symbol, long fromId, int limit)
        {
            var credentials = await _credentialStorage.Get("Aster").ConfigureAwait(false);
            if (credentials is not { IsValid: true }) return Array.Empty<IUserTrade>();

            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["fromId"] = fromId.ToString(),
                ["limit"]  = Math.Min(limit, MaxLimit).ToString()
            };
            return await QueryAsync(parameters, credentials).ConfigureAwait(false);
        }

        private async Task<IReadOnlyList<IUserTrade>> QueryAsync(
            Dictionary<string, string> parameters,
            TradeSystem.Core.Credentials.ExchangeCredentials credentials)
        {
            using var doc = await _http.GetAsync(Path, parameters, credentials).ConfigureAwait(false);
            // A non-array root, such as an error object, yields an empty result instead of failing
            // deserialization.
            var dtos = doc.RootElement.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<AsterFuturesUserTradeDto>>(doc.RootElement)
                : null;
            // Trades are sorted ascending by id before mapping, so the returned list is in id
            // order whatever order the response used.
            return dtos != null
                ? AsterFuturesUserDataMapper.MapTrades(dtos.OrderBy(t => t.Id))
                : Array.Empty<IUserTrade>();
        }
    }
}
