/*
 * Downloads the 24-hour ticker list for all futures contracts in one REST call and maps each entry
 * to the shared TickerData shape. Entries without a symbol are dropped, the rise-fall fraction is
 * scaled to a percentage, and the trade count is filled with zero. A missing or empty list returns
 * an empty array instead of throwing, while transport and parse errors are logged and rethrown.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using App.Market.Models;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

/// <summary>
/// Сервис получения ticker информации через MEXC REST API для фьючерсов
/// </summary>
public sealed class MexcFuturesTickerService : ITickerService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MexcFuturesTickerService> _logger;

    public MexcFuturesTickerService(HttpClient httpClient, ILogger<MexcFuturesTickerService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public string ExchangeId => ExchangeIds.Mexc;

    /// <inheritdoc />
    public MarketType MarketType => MarketType.Futures;

    /// <summary>
    /// Получает ticker информацию для всех торговых пар фьючерсов
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список ticker информации</returns>
    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[MEXC Futures][REST] Запрос ticker информации для всех фьючерсов");

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync("contract/ticker", cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException here, which reaches the catch below
            // and is rethrown to the caller.
            response.EnsureSuccessStatusCode();

            string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            TickerListResponse? rawData = System.Text.Json.JsonSerializer.Deserialize<TickerListResponse>(content);

            // A null data field and a zero-length list both end here, so callers get the same
            // empty result for either.
            if (rawData?.Data == null || rawData.Data.Count == 0)
            {
                _logger.LogWarning("[MEXC Futures][REST] Нет ticker данных в ответе");
                return Array.Empty<TickerData>();
            }

            // Capacity matches the raw count; the result may be shorter once symbol-less entries
            // are skipped.
            List<TickerData> tickers = new List<TickerData>(rawData.Data.Count);
            foreach (TickerInfo rawTicker in rawData.Data)
            {
                if (string.IsNullOrEmpty(rawTicker.Symbol))
                {
                    continue;
                }

                // riseFallRate в MEXC — доля изменения (0.0123 = +1.23%), переводим в проценты
                decimal priceChangePercent = rawTicker.RiseFallRate * 100;

                // Arguments are positional, so their order must follow the TickerData constructor;
                // a raw rate of -0.0345 arrives here as -3.45.
                TickerData ticker = new TickerData(
                    rawTicker.Symbol,
                    rawTicker.LastPrice,
                    priceChangePercent,
                    0, // Futures ticker в MEXC не предоставляет count
                    rawTicker.Amount24, // используем amount24 (USDT-эквивалент) как основной объём для USDT pairs
                    rawTicker.High24Price,
                    rawTicker.Lower24Price,
                    rawTicker.Bid1,
                    rawTicker.Ask1,
                    ExchangeIds.Mexc);

                tickers.Add(ticker);
            }

            _logger.LogInformation("[MEXC Futures][REST] Получена ticker информация для {TickerCount} фьючерсов", tickers.Count);
            return tickers;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "[MEXC Futures][REST] Не удалось получить ticker информацию");
            // The empty-list path above never passes through here; only thrown exceptions are
            // logged as errors.
            throw;
        }
    }
}
