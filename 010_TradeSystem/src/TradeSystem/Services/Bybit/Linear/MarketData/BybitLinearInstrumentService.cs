/*
 * Builds the list of Bybit linear perpetual instruments by paging through the linear
 * instruments-info endpoint with a cursor. Only rows with status Trading or PreLaunch and contract
 * type LinearPerpetual are kept, each converted to an Instrument whose price and quantity
 * precision come from the tick size and lot step strings. After paging, one category=all request
 * adds LinearPerpetual symbols not already collected. Symbols of commodity type are registered
 * with the optional agreement service along the way. The result is sorted by symbol; paging
 * failures are logged and rethrown, failures of the extra request are only logged.
 */
#nullable enable

using System.Net.Http.Json;
using System;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bybit.Common;
using Bybit.Payloads;

namespace TradeSystem.Services.Bybit.Linear.MarketData;

/// <summary>
/// Loads Bybit linear perpetual instruments.
/// </summary>
public sealed class BybitLinearInstrumentService : IInstrumentService
{
    private readonly HttpClient httpClient;
    private readonly ILogger<BybitLinearInstrumentService> logger;
    /// <summary>
    /// When this is null, commodity symbols are simply not registered, because every call goes
    /// through the null-conditional operator and loading still works.
    /// </summary>
    private readonly BybitCommodityAgreementService? commodityAgreementService;
    private const string StatusTrading = "Trading";
    private const string StatusPreLaunch = "PreLaunch";
    private const string CategoryLinearPerpetual = "LinearPerpetual";
    /// <summary>
    /// Used as the limit of each linear page and of the single category=all request, which follows
    /// no cursor and so reads only its first page.
    /// </summary>
    private const int PageSize = 500;

    /// <summary>
    /// Creates a new instrument service for linear perpetuals.
    /// </summary>
    /// <param name="httpClient">Client for Bybit linear endpoints.</param>
    /// <param name="logger">Logger for diagnostic output.</param>
    /// <param name="commodityAgreementService">Optional registry for commodity symbols.</param>
    public BybitLinearInstrumentService(HttpClient httpClient, ILogger<BybitLinearInstrumentService> logger, BybitCommodityAgreementService? commodityAgreementService = null)
    {
        this.httpClient = httpClient;
        this.logger = logger;
        this.commodityAgreementService = commodityAgreementService;
    }

    /// <summary>
    /// Retrieves trading instruments from Bybit linear perpetuals catalog.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to abort requests.</param>
    /// <returns>Collection describing linear perpetual instruments.</returns>
    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        logger.LogInformation("Загрузка списка инструментов линейных перпетуалов с Bybit...");
        try
        {
            var instruments = new List<Instrument>();
            string? cursor = null;

            // Paging goes on while a page returns a non-empty NextPageCursor; a null result ends
            // paging and keeps whatever earlier pages produced.
            do
            {
                var url = BuildInstrumentUrl(cursor);
                var response = await GetInstrumentsPageAsync(url, cancellationToken);
                if (response?.List is not null)
                {
                    // These counters are declared inside the page branch, so the log below reports
                    // figures for one page, not running totals.
                    var totalProcessed = 0;
                    var totalSkippedStatus = 0;
                    var totalSkippedCategory = 0;

                    foreach (var instrument in response.List)
                    {
                        // Rows without a symbol are dropped silently and are not counted in any of
                        // the skip counters.
                        if (string.IsNullOrEmpty(instrument.Symbol))
                        {
                            continue;
                        }
                        // Both status checks ignore case; a null status matches neither and is
                        // skipped as an unwanted status.
                        if (!string.Equals(instrument.Status, StatusTrading, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(instrument.Status, StatusPreLaunch, StringComparison.OrdinalIgnoreCase))
                        {
                            logger.LogDebug("Пропускаем инструмент {Symbol} со статусом {Status}", instrument.Symbol, instrument.Status);
                            totalSkippedStatus++;
                            continue;
                        }

                        if (!string.Equals(instrument.ContractType, CategoryLinearPerpetual, StringComparison.OrdinalIgnoreCase))
                        {
                            logger.LogDebug("Пропускаем инструмент {Symbol} с типом контракта {ContractType}", instrument.Symbol, instrument.ContractType);
                            totalSkippedCategory++;
                            continue;
                        }

                        totalProcessed++;

                        // A missing filter or step yields the default of 2; for example, a tick
                        // size of "0.0100" yields 2.
                        var priceDecimals = GetDecimalPlaces(instrument.PriceFilter?.TickSize);
                        var quantityDecimals = GetDecimalPlaces(instrument.LotSizeFilter?.QtyStep);

                        var isAvailable = string.Equals(instrument.Status, StatusPreLaunch, StringComparison.OrdinalIgnoreCase);

                        // Track commodity symbols
                        if (BybitCommodityAgreementService.IsCommoditySymbolType(instrument.SymbolType))
                        {
                            // A missing base coin is registered as an empty string.
                            commodityAgreementService?.RegisterCommoditySymbol(instrument.Symbol, instrument.BaseCoin ?? string.Empty);
                        }

                        instruments.Add(new Instrument(
                            ExchangeIds.Bybit,
                            instrument.Symbol,
                            MarketType.Futures,
                            priceDecimals,
                            quantityDecimals,
                            instrument.BaseCoin ?? string.Empty,
                            instrument.QuoteCoin ?? string.Empty,
                            isAvailable));
                    }

                    logger.LogInformation("Обработка страницы завершена: получено инструментов: {PageCount}, обработано={Processed}, пропущено по статусу={SkippedStatus}, пропущено по типу={SkippedCategory}",
                        response.List.Count, totalProcessed, totalSkippedStatus, totalSkippedCategory);

                    // An empty cursor is turned into null so that the loop condition stops paging.
                    cursor = string.IsNullOrEmpty(response.NextPageCursor) ? null : response.NextPageCursor;
                }
                else
                {
                    cursor = null;
                }
            } while (!string.IsNullOrEmpty(cursor));

            // Runs only after every linear page has been read, so that its duplicate check sees
            // every symbol already kept.
            await FillCommodityInstrumentsFromAll(instruments, cancellationToken);

            // Ordinal comparison on the symbol text gives an order that does not depend on page
            // order or culture.
            instruments.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            logger.LogInformation("Загружено {Count} инструментов линейных перпетуалов", instruments.Count);
            return instruments;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка при загрузке списка инструментов линейных перпетуалов");
            throw;
        }
    }

    /// <summary>
    /// Adds LinearPerpetual rows from the category=all listing whose symbols are not yet in the
    /// list, and registers the commodity ones. Unlike the paged loop, it does not check status, and
    /// every added row is marked available.
    /// </summary>
    private async Task FillCommodityInstrumentsFromAll(List<Instrument> instruments, CancellationToken cancellationToken)
    {
        try
        {
            var url = $"v5/market/instruments-info?category=all&limit={PageSize}";
            var response = await GetInstrumentsPageAsync(url, cancellationToken);
            if (response?.List is null || response.List.Count == 0)
            {
                logger.LogDebug("Category=all instruments-info вернула пустой список");
                return;
            }

            // The lookup ignores case, so a symbol that differs only in letter case from one
            // already kept is not added again.
            var existingSymbols = new HashSet<string>(instruments.Select(i => i.Symbol.Value), StringComparer.OrdinalIgnoreCase);
            var added = 0;

            foreach (var instrument in response.List)
            {
                if (string.IsNullOrEmpty(instrument.Symbol) || existingSymbols.Contains(instrument.Symbol))
                {
                    continue;
                }

                if (!string.Equals(instrument.ContractType, CategoryLinearPerpetual, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var priceDecimals = GetDecimalPlaces(instrument.PriceFilter?.TickSize);
                var quantityDecimals = GetDecimalPlaces(instrument.LotSizeFilter?.QtyStep);

                if (BybitCommodityAgreementService.IsCommoditySymbolType(instrument.SymbolType))
                {
                    commodityAgreementService?.RegisterCommoditySymbol(instrument.Symbol, instrument.BaseCoin ?? string.Empty);
                }

                instruments.Add(new Instrument(
                    ExchangeIds.Bybit,
                    instrument.Symbol,
                    MarketType.Futures,
                    priceDecimals,
                    quantityDecimals,
                    instrument.BaseCoin ?? string.Empty,
                    instrument.QuoteCoin ?? string.Empty,
                    true));
                added++;
            }

            logger.LogInformation("Category=all instruments-info: найдено {Added} новых коммодити-инструментов из {Total}", added, response.List.Count);
        }
        catch (Exception ex)
        {
            // The exception is swallowed so the caller still returns the linear instruments it has
            // already gathered.
            logger.LogWarning(ex, "Ошибка при загрузке category=all instruments-info для коммодити-инструментов");
        }
    }

    /// <summary>
    /// Builds the relative request path for one linear page, adding the cursor only when a later
    /// page is requested.
    /// </summary>
    private static string BuildInstrumentUrl(string? cursor)
    {
        var url = $"v5/market/instruments-info?category=linear&limit={PageSize}";
        if (!string.IsNullOrEmpty(cursor))
        {
            // The cursor is escaped so that reserved characters in the token cannot break the
            // query string.
            url += "&cursor=" + Uri.EscapeDataString(cursor);
        }

        return url;
    }

    private async Task<PagedInstrumentsResult?> GetInstrumentsPageAsync(string url, CancellationToken cancellationToken)
    {
        // The path is relative, so the HttpClient must have a BaseAddress configured.
        using var response = await httpClient.GetAsync(url, cancellationToken);
        // A non-success HTTP status throws here; GetInstruments rethrows it, while
        // FillCommodityInstrumentsFromAll only logs it.
        response.EnsureSuccessStatusCode();
        var payload = System.Text.Json.JsonSerializer.Deserialize<PagedInstrumentsResponse>(
            await response.Content.ReadAsStringAsync(cancellationToken));

        // A non-zero RetCode is an API-level error inside an HTTP 200 response; returning null
        // makes callers stop paging or skip the extra listing.
        if (payload is null || payload.RetCode != 0)
        {
            logger.LogWarning("Bybit API response with code {Code}", payload?.RetCode);
            return null;
        }

        return payload.Result;
    }

    /// <summary>
    /// Counts the digits after the decimal point once trailing zeros are removed. For example,
    /// "0.0500" becomes "0.05", the point is at index 1, and 4 - 1 - 1 = 2. "10" becomes "1", and
    /// "10.0" becomes "10.", so both give 0. Null or empty input gives 2.
    /// </summary>
    private static int GetDecimalPlaces(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 2;
        }

        var trimmedValue = value.TrimEnd('0');
        var decimalPointIndex = trimmedValue.IndexOf('.');
        if (decimalPointIndex < 0)
        {
            return 0;
        }

        return trimmedValue.Length - decimalPointIndex - 1;
    }
}
