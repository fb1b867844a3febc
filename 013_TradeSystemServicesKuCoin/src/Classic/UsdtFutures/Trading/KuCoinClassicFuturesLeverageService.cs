using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.Trading;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Trading
{
    /// <summary>
    /// Плечо KuCoin classic фьючерсов.
    ///
    /// Cross vs Isolated читается из per-symbol режима:
    ///   - cross → плечо читается из /api/v2/getCrossUserLeverage, меняется
    ///     через /api/v2/changeCrossUserLeverage;
    ///   - isolated (или режим неизвестен) → выбранное плечо запоминается по символу
    ///     (_isolatedChoice) и используется для следующих ордеров.
    /// </summary>
    public sealed class KuCoinClassicFuturesLeverageService : ILeverageService
    {
        private const string CrossGetPath = "/api/v2/getCrossUserLeverage";
        private const string CrossChangePath = "/api/v2/changeCrossUserLeverage";
        private const string ExchangeLabel = "KuCoin";
        /// <summary>
        /// Used only when no position, stored choice, cross value or mode leverage is available.
        /// </summary>
        public const int DefaultLeverage = 3;

        private readonly KuCoinAuthenticatedHttpService _http;
        private readonly HttpClient _publicFuturesHttp;
        private readonly ICredentialStorage _credentialStorage;
        private readonly KuCoinClassicFuturesSymbolModeCache _modes;
        private readonly ILogger<KuCoinClassicFuturesLeverageService> _logger;

        /// <summary>
        /// Выбранное плечо для isolated-символов; используется для ордеров, пока по символу
        /// нет открытой позиции с известным плечом.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _isolatedChoice =
            new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        public string ExchangeId => ExchangeLabel;
        public MarketType MarketType => MarketType.Futures;

        public KuCoinClassicFuturesLeverageService(
            KuCoinAuthenticatedHttpService http,
            HttpClient publicFuturesHttp,
            ICredentialStorage credentialStorage,
            KuCoinClassicFuturesSymbolModeCache modes,
            ILogger<KuCoinClassicFuturesLeverageService> logger)
        {
            _http = http;
            _publicFuturesHttp = publicFuturesHttp;
            _credentialStorage = credentialStorage;
            _modes = modes;
            _logger = logger;
        }

        /// <summary>Верхняя граница — maxLeverage контракта из /api/v1/contracts/{symbol}.</summary>
        public async Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default)
        {
            try
            {
                // Public endpoint, so no credentials are needed.
                using var response = await _publicFuturesHttp
                    .GetAsync("/api/v1/contracts/" + symbol, cancellationToken);
                if (!response.IsSuccessStatusCode)
                    return null;
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(content);
                if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out _))
                    return null;
                decimal max = KuCoinJson.ReadDecimalOrDefault(data, "maxLeverage");
                // A fractional maximum is truncated, e.g. 12.5 becomes 12; zero or missing gives
                // null.
                return max > 0m ? (int?)decimal.Truncate(max) : null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "[Service] [KuCoin] [Futures] [Leverage] Не удалось прочитать maxLeverage контракта {Symbol}",
                    symbol);
                return null;
            }
        }

        /// <summary>
        /// Текущее эффективное плечо на символе — то же, что получит ордер (см. LeverageForOrder).
        /// </summary>
        public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default)
        {
            var credentials = await _credentialStorage.Get(ExchangeLabel);
            if (credentials is null || !credentials.IsValid)
                return null;
            int leverage = await LeverageForOrder(symbol, credentials, cancellationToken);
            // LeverageForOrder always returns a positive value through its fallback, so null here
            // comes only from missing or invalid credentials.
            return leverage > 0 ? (int?)leverage : null;
        }

        /// <summary>
        /// Плечо, которое получит ордер по символу:
        ///   - открытая позиция с известным плечом → её плечо;
        ///   - isolated или режим неизвестен → плечо, выбранное через ChangeLeverage;
        ///   - иначе cross-плечо аккаунта, затем плечо из режима символа.
        /// 3 — последний fallback.
        /// </summary>
        public async Task<int> LeverageForOrder(
            string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
        {
            // Order of checks: the leverage of an open position wins, then the stored isolated
            // choice (also for an unknown mode), then the account cross leverage, then the mode leverage, then 3.
            var mode = await _modes.GetSymbolModeAsync(symbol, credentials, cancellationToken);
            if (mode is not null && mode.HasPosition && mode.Leverage > 0)
                return mode.Leverage;
            // The stored choice applies when the mode is isolated or unknown, the same cases in
            // which ChangeLeverage stores it.
            if (mode?.Isolated != false && _isolatedChoice.TryGetValue(symbol, out int chosen) && chosen > 0)
                return chosen;

            // The cross query also runs for isolated symbols with no stored choice; any failure
            // comes back as null and falls through to the next step.
            int? cross = await QueryCrossLeverage(symbol, credentials, cancellationToken);
            if (cross.HasValue && cross.Value > 0)
                return cross.Value;

            return mode is not null && mode.Leverage > 0 ? mode.Leverage : DefaultLeverage;
        }

        public async Task<LeverageChangeResult> ChangeLeverage(
            string symbol, int leverage, CancellationToken cancellationToken = default)
        {
            if (leverage <= 0)
                return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageMin", leverage));

            var credentials = await _credentialStorage.Get(ExchangeLabel);
            if (credentials is null || !credentials.IsValid)
                return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

            try
            {
                var mode = await _modes.GetSymbolModeAsync(symbol, credentials, cancellationToken);
                // Isolated или режим неизвестен: запроса к бирже нет — плечо запоминается
                // по символу и используется для следующих ордеров.
                if (mode?.Isolated != false)
                {
                    // The stored value is not checked against GetMaxLeverage.
                    _isolatedChoice[symbol] = leverage;
                    _logger.LogInformation(
                        "[Service] [KuCoin] [Futures] [Leverage] {Symbol}: isolated — плечо {Leverage} запомнено для следующих ордеров (позиция открыта: {HasPos})",
                        symbol, leverage, mode?.HasPosition ?? false);
                    return LeverageChangeResult.Succeeded(leverage, 0m);
                }

                // cross: плечо меняется на бирже через changeCrossUserLeverage.
                string json = KuCoinTradingMath.ToJson(new Dictionary<string, object>
                {
                    ["symbol"] = symbol,
                    ["leverage"] = leverage.ToString(CultureInfo.InvariantCulture),
                });
                // A successful post has no body to read; exchange rejections arrive as
                // KuCoinApiException.
                using var _ = await _http.PostAsync(CrossChangePath, json, credentials, cancellationToken);
                // Drops the cached mode so the next read picks up the new leverage.
                _modes.Invalidate(symbol);
                _logger.LogInformation(
                    "[Service] [KuCoin] [Futures] [Leverage] {Symbol}: cross-плечо {Leverage} применено",
                    symbol, leverage);
                return LeverageChangeResult.Succeeded(leverage, 0m);
            }
            catch (KuCoinApiException ex)
            {
                _logger.LogWarning(
                    "[Service] [KuCoin] [Futures] [Leverage] Биржа отклонила смену плеча {Symbol}: {Code} {Message}",
                    symbol, ex.ErrorCode, ex.Message);
                return LeverageChangeResult.Failed(KuCoinClassicTradingErrors.ToMessage(
                    ex, "Trading.Error.LeverageError", ExchangeLabel));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [KuCoin] [Futures] [Leverage] Ошибка смены плеча {Symbol}", symbol);
                return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageError", ex.Message));
            }
        }

        private async Task<int?> QueryCrossLeverage(
            string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
        {
            try
            {
                var query = new Dictionary<string, string> { ["symbol"] = symbol };
                using var doc = await _http.GetAsync(CrossGetPath, query, credentials, cancellationToken);
                // The value is read from the root of the returned document and truncated to an
                // integer, e.g. 7.9 becomes 7.
                decimal leverage = KuCoinJson.ReadDecimalOrDefault(doc.RootElement, "leverage");
                return leverage > 0m ? (int?)decimal.Truncate(leverage) : null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex,
                    "[Service] [KuCoin] [Futures] [Leverage] cross-плечо {Symbol} недоступно", symbol);
                return null;
            }
        }
    }
}
