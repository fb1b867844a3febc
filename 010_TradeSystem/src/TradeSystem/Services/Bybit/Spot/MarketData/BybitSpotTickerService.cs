/*
 * Loads spot tickers over HTTP from ConstBybitSpotRest.TickersUrl, deserializes them into the
 * private DTOs below and maps each entry through ConvertTicker. Entries without a symbol are
 * counted as skipped, and an absent or empty list yields an empty array. One Stopwatch runs from
 * before the request until conversion ends, and its reading is logged on success and in each
 * catch. HTTP, JSON and other exceptions are each logged with their own message and then rethrown.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Bybit.Spot.MarketData;

/// <summary>
/// Сервис загрузки тикеров Bybit Spot через REST API.
/// </summary>
public sealed class BybitSpotTickerService : ITickerService
{
    /// <summary>
    /// Supplied by the caller and never disposed by this service.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<BybitSpotTickerService> _logger;

    /// <summary>
    /// Together with MarketType, identifies this source to ITickerService consumers.
    /// </summary>
    public string ExchangeId => ConstBybitSpot.ExchangeId;

    public MarketType MarketType => MarketType.Spot;

    public BybitSpotTickerService(
        HttpClient httpClient,
        ILogger<BybitSpotTickerService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        string url = ConstBybitSpotRest.TickersUrl;

        _logger.LogInformation(ConstBybitSpotLogMessages.Bybit008);

        // Started before the request, so the first reading includes receiving the body, which
        // GetAsync buffers by default.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            var elapsedMs = stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                ConstBybitSpotLogMessages.Bybit009,
                (int)response.StatusCode,
                elapsedMs);

            // The status is logged before this check, so failing responses are also recorded with
            // their timing.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug(ConstBybitSpotLogMessages.Bybit010, json.Length);

            var result = JsonSerializer.Deserialize<TickerResponse>(json);
            // retCode is only logged; a nonzero code that still carries a non-empty list is
            // processed normally.
            if (result?.Result?.List is null || result.Result.List.Count == 0)
            {
                _logger.LogWarning(ConstBybitSpotLogMessages.Bybit011, result?.RetCode);
                return Array.Empty<TickerData>();
            }

            // The capacity is an upper bound, because skipped entries are never added.
            var tickers = new List<TickerData>(result.Result.List.Count);
            var skipped = 0;

            foreach (var item in result.Result.List)
            {
                var ticker = ConvertTicker(item);
                if (ticker is not null)
                {
                    tickers.Add(ticker);
                }
                else
                {
                    skipped++;
                }
            }

            // Stopped after mapping, so the summary time covers download, parsing and conversion.
            stopwatch.Stop();

            _logger.LogInformation(
                ConstBybitSpotLogMessages.Bybit012,
                tickers.Count,
                skipped,
                stopwatch.ElapsedMilliseconds);

            return tickers;
        }
        catch (HttpRequestException ex)
        {
            // This path also catches non-success statuses raised by EnsureSuccessStatusCode.
            stopwatch.Stop();
            _logger.LogError(
                ex,
                ConstBybitSpotLogMessages.Bybit013,
                stopwatch.ElapsedMilliseconds,
                ex.Message);
            throw;
        }
        catch (JsonException ex)
        {
            stopwatch.Stop();
            _logger.LogError(
                ex,
                ConstBybitSpotLogMessages.Bybit014,
                stopwatch.ElapsedMilliseconds,
                ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Cancellation and any other exception land here and are logged before being rethrown.
            stopwatch.Stop();
            _logger.LogError(
                ex,
                ConstBybitSpotLogMessages.Bybit015,
                stopwatch.ElapsedMilliseconds);
            throw;
        }
    }

    /// <summary>Конвертирует элемент ответа Bybit в TickerData.</summary>
    /// <returns>TickerData или null, если символ пуст.</returns>
    private static TickerData? ConvertTicker(TickerEntry item)
    {
        // A missing symbol is the only reason an entry is rejected; bad numeric fields are not.
        if (string.IsNullOrEmpty(item.Symbol))
        {
            return null;
        }

        // The TryParse results are ignored, so a missing or unparsable value leaves 0 and the
        // ticker is still built with it. NumberStyles.Any with the invariant culture also accepts
        // signs, exponents and group separators.
        decimal.TryParse(
            item.LastPrice,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal lastPrice);

        decimal.TryParse(
            item.Price24hPcnt,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal priceChangePercent);

        decimal.TryParse(
            item.Turnover24h,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal quoteVolume);

        decimal.TryParse(
            item.HighPrice24h,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal highPrice);

        decimal.TryParse(
            item.LowPrice24h,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal lowPrice);

        decimal.TryParse(
            item.Bid1Price,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal bidPrice);

        decimal.TryParse(
            item.Ask1Price,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal askPrice);

        // price24hPcnt = 0.0123 → процент = 1.23
        decimal changePercent = priceChangePercent * 100m;

        // Turnover24h is passed as the quote volume, and changePercent is the fraction scaled to a
        // percentage.
        return new TickerData(
            item.Symbol,
            lastPrice,
            changePercent,
            0L,
            quoteVolume,
            highPrice,
            lowPrice,
            bidPrice,
            askPrice,
            ConstBybitSpot.ExchangeId);
    }

    /// <summary>Корневой DTO ответа Bybit v5 market/tickers.</summary>
    private sealed class TickerResponse
    {
        /// <summary>
        /// Missing fields keep their defaults, so an absent retCode reads as 0.
        /// </summary>
        [JsonPropertyName("retCode")]
        public int RetCode { get; set; }

        [JsonPropertyName("result")]
        public TickerResult? Result { get; set; }
    }

    /// <summary>Контейнер result ответа Bybit.</summary>
    private sealed class TickerResult
    {
        /// <summary>
        /// Stays null when "list" is absent; GetTickers treats that as an empty result.
        /// </summary>
        [JsonPropertyName("list")]
        public List<TickerEntry>? List { get; set; }
    }

    /// <summary>Элемент тикера Bybit V5 — только применяемые поля.</summary>
    private sealed class TickerEntry
    {
        /// <summary>
        /// Values are kept as strings and parsed one by one in ConvertTicker; unmapped JSON fields
        /// are ignored by the serializer.
        /// </summary>
        [JsonPropertyName("symbol")]
        public string? Symbol { get; set; }

        [JsonPropertyName("lastPrice")]
        public string? LastPrice { get; set; }

        [JsonPropertyName("price24hPcnt")]
        public string? Price24hPcnt { get; set; }

        [JsonPropertyName("turnover24h")]
        public string? Turnover24h { get; set; }

        [JsonPropertyName("highPrice24h")]
        public string? HighPrice24h { get; set; }

        [JsonPropertyName("lowPrice24h")]
        public string? LowPrice24h { get; set; }

        [JsonPropertyName("bid1Price")]
        public string? Bid1Price { get; set; }

        [JsonPropertyName("ask1Price")]
        public string? Ask1Price { get; set; }
    }
}
