/*
 * Loads a 24-hour ticker snapshot over REST for one market type and maps each row to TickerData.
 * GetTickers fetches /ticker/24hr first. For futures it then fetches, one after another, the
 * bookTicker top of book and funding data from /fundingInfo and /premiumIndex. MapTicker overlays
 * both onto each row by case-insensitive symbol. A failure in the 24h request is logged and
 * rethrown, while the auxiliary requests log a warning and return whatever they collected, so
 * tickers still come back without bid/ask or funding. GetBookTop is also static so the stream
 * service can reuse it for polling.
 */
using System.Net.Http;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

using TradeSystem.Services.Aster.Common.Dto;

namespace TradeSystem.Services.Aster.Common.MarketData;

/// <summary>Тикеры Aster с line (<c>/fapi/…</c>) или inverse (<c>/dapi/…</c>).</summary>
public sealed class AsterTickerService : ITickerService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// This path prefix is chosen once from the market type and prepended to every endpoint path.
    /// </summary>
    private readonly string _prefix;
    /// <summary>
    /// The market name is used only in log messages.
    /// </summary>
    private readonly string _marketLabel;
    private readonly ILogger _logger;

#pragma warning disable CA1822
    public string ExchangeId => "Aster";
#pragma warning restore CA1822

    public MarketType MarketType { get; }

    /// <summary>
    /// Prefix and label are computed once here, so they stay tied to the MarketType given at
    /// construction.
    /// </summary>
    public AsterTickerService(HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        MarketType = marketType;
        _prefix = AsterPaths.Prefix(marketType);
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty list when the 24h array is null or empty. HTTP failures, a non-success
    /// status and JSON errors propagate after being logged with the elapsed time.
    /// </summary>
    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var response = await _httpClient.GetAsync(_prefix + "/ticker/24hr", cancellationToken);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var dtos = JsonSerializer.Deserialize<AsterTicker24hDto[]>(json);
            if (dtos is null || dtos.Length == 0)
            {
                _logger.LogWarning("[Service] [Screener] [Aster] [{MarketType}] Пустой ответ 24h тикеров", _marketLabel);
                return [];
            }

            // Для фьючерсов bid/ask берём из bookTicker, а фандинг — из fundingInfo/premiumIndex.
            var bookTop = MarketType == MarketType.Futures
                ? await GetBookTop(cancellationToken)
                : new Dictionary<string, (decimal Bid, decimal Ask)>(StringComparer.OrdinalIgnoreCase);
            // For non-futures markets both lookups are empty dictionaries, so MapTicker keeps the
            // 24h bid/ask and leaves the funding fields null.
            var funding = MarketType == MarketType.Futures
                ? await GetFunding(cancellationToken)
                : new Dictionary<string, (decimal, DateTime, int)>(StringComparer.OrdinalIgnoreCase);

            var list = new List<TickerData>(dtos.Length);
            // Counts the rows MapTicker rejects, either for having no symbol or for not being a
            // catalog symbol, for the summary log.
            var skipped = 0;
            foreach (var dto in dtos)
            {
                var ticker = MapTicker(dto, bookTop, funding);
                if (ticker != null)
                    list.Add(ticker);
                else
                    skipped++;
            }

            _logger.LogInformation(
                "[Service] [Screener] [Aster] [{MarketType}] Готово: {Count} тикеров (пропущено {Skipped}, bid/ask {Book}, фандинг {Funding}) за {Ms} мс",
                _marketLabel, list.Count, skipped, bookTop.Count, funding.Count, sw.ElapsedMilliseconds);
            return list;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [Aster] [{MarketType}] Ошибка загрузки 24h тикеров за {Ms} мс",
                _marketLabel, sw.ElapsedMilliseconds);
            // The rethrow happens after logging, so callers see the failure instead of an empty
            // list.
            throw;
        }
    }

    /// <summary>Книжный топ <c>bookTicker</c> (bid/ask) одним разом.</summary>
    internal static async Task<Dictionary<string, (decimal Bid, decimal Ask)>> GetBookTop(
        HttpClient httpClient, string prefix, string marketLabel, ILogger logger, CancellationToken cancellationToken)
    {
        // Case-insensitive keys let lookups by the 24h or stream symbol match regardless of letter
        // case. If a symbol appears twice, the last row wins.
        var result = new Dictionary<string, (decimal, decimal)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var response = await httpClient.GetAsync(prefix + "/ticker/bookTicker", cancellationToken);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var dtos = JsonSerializer.Deserialize<AsterBookTickerRestDto[]>(json);
            if (dtos is not null)
            {
                foreach (var dto in dtos)
                {
                    // Rows with no symbol, or with a bid or ask that fails to parse, are left out
                    // rather than stored as zero.
                    if (!string.IsNullOrEmpty(dto.Symbol) &&
                        AsterJson.TryParseDecimal(dto.BidPrice, out var bid) &&
                        AsterJson.TryParseDecimal(dto.AskPrice, out var ask))
                    {
                        result[dto.Symbol] = (bid, ask);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller stops. Any other failure is logged, and the
            // partial or empty dictionary is returned; PollBookTopLoop treats an empty result as a
            // reason to back off.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[Service] [Screener] [Aster] [{MarketType}] Не удалось получить bookTicker — тикеры без bid/ask", marketLabel);
        }

        return result;
    }

    /// <summary>
    /// Instance shortcut that passes this service's client, prefix, label and logger to the static
    /// overload.
    /// </summary>
    private Task<Dictionary<string, (decimal Bid, decimal Ask)>> GetBookTop(CancellationToken cancellationToken) =>
        GetBookTop(_httpClient, _prefix, _marketLabel, _logger, cancellationToken);

    /// <summary>
    /// Runs two requests in order. fundingInfo first fills the interval map, then premiumIndex
    /// supplies the rate and next funding time. If the first step fails, only the intervals are
    /// lost, and each symbol falls back to 8 hours.
    /// </summary>
    private async Task<Dictionary<string, (decimal FundingRate, DateTime FundingTimeUtc, int FundingIntervalHours)>>
        GetFunding(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, (decimal, DateTime, int)>(StringComparer.OrdinalIgnoreCase);
        var intervals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var infoResponse = await _httpClient.GetAsync(_prefix + "/fundingInfo", cancellationToken);
            infoResponse.EnsureSuccessStatusCode();
            var infoJson = await infoResponse.Content.ReadAsStringAsync(cancellationToken);
            var infoDtos = JsonSerializer.Deserialize<AsterFundingInfoDto[]>(infoJson);
            if (infoDtos is not null)
            {
                foreach (var dto in infoDtos)
                {
                    // Non-positive intervals are ignored, which leaves that symbol on the 8-hour
                    // default.
                    if (!string.IsNullOrEmpty(dto.Symbol) && dto.FundingIntervalHours > 0)
                        intervals[dto.Symbol] = dto.FundingIntervalHours;
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [Screener] [Aster] [{MarketType}] Не удалось получить fundingInfo — интервалы по дефолту 8ч", _marketLabel);
        }

        try
        {
            using var premiumResponse = await _httpClient.GetAsync(_prefix + "/premiumIndex", cancellationToken);
            premiumResponse.EnsureSuccessStatusCode();
            var premiumJson = await premiumResponse.Content.ReadAsStringAsync(cancellationToken);
            var premiumDtos = JsonSerializer.Deserialize<AsterPremiumIndexDto[]>(premiumJson);
            // A null premiumIndex body returns the still-empty result, so no symbol gets funding.
            if (premiumDtos is null)
                return result;

            // For example, a lastFundingRate of 0.0001 is stored as 0.01. The next funding time is
            // converted from Unix milliseconds to UTC, and the interval comes from fundingInfo or
            // defaults to 8.
            foreach (var dto in premiumDtos)
            {
                // Symbols without a positive next funding time or a parsable rate get no funding
                // entry.
                if (string.IsNullOrEmpty(dto.Symbol) || dto.NextFundingTime <= 0 ||
                    !AsterJson.TryParseDecimal(dto.LastFundingRate, out var rate))
                {
                    continue;
                }

                // Aster отдаёт lastFundingRate долей → TickerData хранит в %.
                result[dto.Symbol] = (
                    rate * 100m,
                    DateTimeOffset.FromUnixTimeMilliseconds(dto.NextFundingTime).UtcDateTime,
                    intervals.TryGetValue(dto.Symbol, out var h) ? h : 8);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [Screener] [Aster] [{MarketType}] Не удалось получить premiumIndex — снапшот без фандинга", _marketLabel);
        }

        return result;
    }

    /// <summary>Оставляет USDT-символы, отбрасывая тестовые (<c>TEST…</c>) и символы с <c>_</c>.</summary>
    internal static bool IsCatalogSymbol(string symbol, string? quoteAsset)
    {
        // Checks run in order. A TEST prefix or any underscore rejects the symbol first. Then the
        // quote asset decides when given; otherwise the symbol's USDT suffix decides. For example,
        // with a null quote "BTCUSDT" passes, "ETHBTC" fails, and "TESTUSDT" is already rejected
        // by the prefix check.
        if (symbol.StartsWith("TEST", StringComparison.OrdinalIgnoreCase))
            return false;
        if (symbol.Contains('_'))
            return false;

        return quoteAsset is not null
            ? string.Equals(quoteAsset, "USDT", StringComparison.OrdinalIgnoreCase)
            : symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for rows without a symbol or outside the catalog. Only spot passes QuoteAsset,
    /// so other markets are filtered by the USDT suffix.
    /// </summary>
    private TickerData? MapTicker(
        AsterTicker24hDto dto,
        Dictionary<string, (decimal Bid, decimal Ask)> bookTop,
        Dictionary<string, (decimal FundingRate, DateTime FundingTimeUtc, int FundingIntervalHours)> funding)
    {
        if (string.IsNullOrEmpty(dto.Symbol))
            return null;

        if (!IsCatalogSymbol(dto.Symbol, MarketType == MarketType.Spot ? dto.QuoteAsset : null))
            return null;

        var price = AsterJson.ParseDecimal(dto.LastPrice);
        var change = AsterJson.ParseDecimal(dto.PriceChangePercent);
        var volume = AsterJson.ParseDecimal(dto.QuoteVolume);
        var high = AsterJson.ParseDecimal(dto.HighPrice);
        var low = AsterJson.ParseDecimal(dto.LowPrice);
        var bid = AsterJson.ParseDecimal(dto.BidPrice);
        var ask = AsterJson.ParseDecimal(dto.AskPrice);

        // Книжный топ bookTicker, когда он есть, заменяет bid/ask из 24h-ответа.
        if (bookTop.TryGetValue(dto.Symbol, out var book))
        {
            bid = book.Bid;
            ask = book.Ask;
        }

        // Funding fields stay null when the symbol has no entry, which holds for every symbol on
        // non-futures markets.
        decimal? fr = null;
        DateTime? ftime = null;
        int? fih = null;
        if (funding.TryGetValue(dto.Symbol, out var fd))
        {
            fr = fd.FundingRate;
            ftime = fd.FundingTimeUtc;
            fih = fd.FundingIntervalHours;
        }

        // The trade count comes straight from dto.Count. The quote currency is always written as
        // "USDT", which matches the catalog filter.
        return new TickerData(
            dto.Symbol, price, change, dto.Count, volume, high, low, bid, ask,
            "USDT", fr, ftime, fih);
    }
}
