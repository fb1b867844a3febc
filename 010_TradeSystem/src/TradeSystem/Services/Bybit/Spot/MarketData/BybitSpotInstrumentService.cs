/*
 * Fetches the spot instrument list over HTTP from ConstBybitSpotRest.InstrumentsInfoUrl,
 * deserializes it into InstrumentsEnvelope and maps each entry to an Instrument. Entries with an
 * empty symbol, or a status other than Trading or PreLaunch, are dropped. Price, quantity and
 * quote scales are decimal-place counts taken from the filter strings by ComputeScale. A null
 * body, a nonzero retCode or a missing list gives an empty array instead of an exception, while
 * HTTP and parse failures are logged and rethrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit.Spot.MarketData;

/// <summary>
/// Сервис получения списка инструментов Bybit Spot через REST API.
/// Endpoint: GET /v5/market/instruments-info?category=spot.
/// </summary>
public sealed class BybitSpotInstrumentService : IInstrumentService
{
    /// <summary>
    /// Supplied by the caller and never disposed here.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<BybitSpotInstrumentService> _logger;

    /// <summary>
    /// Compared case-insensitively with item.Status; an instrument with any other status is
    /// excluded.
    /// </summary>
    private const string TradingStatus = "Trading";
    private const string PreLaunchStatus = "PreLaunch";

    public BybitSpotInstrumentService(
        HttpClient httpClient,
        ILogger<BybitSpotInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger     = logger;
    }

    /// <summary>Получает список Spot-инструментов Bybit и конвертирует в список контрактов Instrument.</summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Список инструментов Bybit Spot.</returns>
    /// <exception cref="HttpRequestException">Ошибка HTTP-запроса.</exception>
    /// <exception cref="JsonException">Ошибка парсинга ответа Bybit.</exception>
    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        string url = ConstBybitSpotRest.InstrumentsInfoUrl;
        _logger.LogInformation(ConstBybitSpotLogMessages.Bybit00101, url);

        try
        {
            // The response is disposed when the try block exits, after the body has been read.
            using var response   = await _httpClient.GetAsync(url, cancellationToken);
            // A non-2xx status throws HttpRequestException, which the catch below logs and
            // rethrows.
            response.EnsureSuccessStatusCode();

            string    rawJson    = await response.Content.ReadAsStringAsync(cancellationToken);
            // Malformed JSON throws JsonException; a literal null body gives null and falls into
            // the empty-result branch.
            InstrumentsEnvelope? bybitResponse = JsonSerializer.Deserialize<InstrumentsEnvelope>(rawJson);

            // An API error code is treated like a missing list: a warning is logged and nothing is
            // thrown.
            if (bybitResponse is null || bybitResponse.RetCode != 0 || bybitResponse.Result?.List is null)
            {
                _logger.LogWarning(ConstBybitSpotLogMessages.Bybit001);
                return Array.Empty<Instrument>();
            }

            var instruments = new List<Instrument>();
            // These counters feed only the summary log line.
            int quotePrecisionRecovered = 0;
            int quotePrecisionMissing   = 0;

            foreach (InstrumentInfo item in bybitResponse.Result.List)
            {
                // Entries without a symbol are skipped and not counted anywhere.
                if (string.IsNullOrEmpty(item.Symbol))
                {
                    continue;
                }

                // Берём только активные и preLaunch инструменты — остальные отфильтровываем
                bool isTrading   = string.Equals(item.Status, TradingStatus,   StringComparison.OrdinalIgnoreCase);
                bool isPreLaunch = string.Equals(item.Status, PreLaunchStatus, StringComparison.OrdinalIgnoreCase);
                if (!isTrading && !isPreLaunch)
                {
                    continue;
                }

                // Example: TickSize "0.01" gives 2; a missing filter or an empty string gives the
                // default 2.
                int  priceScale          = ComputeScale(item.PriceFilter?.TickSize);
                int  quantityScale       = ComputeScale(item.LotSizeFilter?.BasePrecision);
                // Null is passed on when quote precision is absent, rather than the default of 2
                // that ComputeScale would return.
                int? instrumentCurrScale = null;

                // quotePrecision отсутствует у части инструментов — fallback instrumentCurrScale = null
                if (!string.IsNullOrEmpty(item.LotSizeFilter?.QuotePrecision))
                {
                    instrumentCurrScale = ComputeScale(item.LotSizeFilter.QuotePrecision);
                    quotePrecisionRecovered++;
                }
                else
                {
                    quotePrecisionMissing++;
                    _logger.LogWarning(ConstBybitSpotLogMessages.Bybit002, item.Symbol);
                }

                // Null coin names become empty strings, and isPreLaunch is passed so pre-launch
                // instruments stay distinguishable from trading ones.
                instruments.Add(new Instrument(
                    ConstBybitSpot.ExchangeId,
                    item.Symbol,
                    MarketType.Spot,
                    priceScale,
                    quantityScale,
                    item.BaseCoin  ?? string.Empty,
                    item.QuoteCoin ?? string.Empty,
                    isPreLaunch,
                    1m,
                    instrumentCurrScale));
            }

            // Детерминированный порядок обхода по символу
            instruments.Sort(static (a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));

            _logger.LogInformation(ConstBybitSpotLogMessages.Bybit00102, instruments.Count, quotePrecisionRecovered, quotePrecisionMissing);
            return instruments;
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, is logged here, and the bare throw keeps the
            // original stack trace.
            _logger.LogError(exception, ConstBybitSpotLogMessages.Bybit003);
            throw;
        }
    }

    /// <summary>
    /// Вычисляет количество десятичных знаков из строки шага цены или базовой точности.
    /// Примеры: "0.00001" → 5, "0.01" → 2; пустое значение — 2.
    /// </summary>
    private static int ComputeScale(string? raw)
    {
        // Null or empty input falls back to 2 decimal places.
        if (string.IsNullOrEmpty(raw))
        {
            return 2;
        }

        // Trailing zeros are stripped first, so "0.010" becomes "0.01" (scale 2), "1.0" becomes
        // "1." (scale 0) and "10" becomes "1" (no dot, scale 0).
        string trimmed = raw.TrimEnd('0');
        int dotIndex = trimmed.IndexOf('.');
        if (dotIndex < 0)
        {
            return 0;
        }

        // Counts the characters after the dot: for "0.00001" the dot is at index 1 and the length
        // is 7, so 7 - 1 - 1 = 5.
        return trimmed.Length - dotIndex - 1;
    }
}
