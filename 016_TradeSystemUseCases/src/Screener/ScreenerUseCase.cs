/*
 * Builds a screener table from 24-hour tickers across the selected exchange and market pairs.
 * Execute starts one ticker fetch and one instrument fetch per pair concurrently and waits for all
 * of them. It then joins each ticker to its instrument by exchange, market and symbol to attach
 * the quote asset and listing status. Joined rows pass the listing-status filter and the optional
 * 24h filter, and SortRows orders them by chaining per-column results from Compare. The fetch
 * helpers turn failures and cancellation into empty lists, so a failing pair yields no rows
 * instead of failing the whole request.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.UseCases.Screener;

public sealed class ScreenerUseCase
{
    /// <summary>
    /// Both factories resolve a service per exchange and market pair; the ticker factory also
    /// answers which exchanges and market types are offered.
    /// </summary>
    private readonly ITickerServiceFactory                  _tickerServiceFactory;
    private readonly Abstractions.Exchange.IInstrumentServiceFactory _instrumentServiceFactory;
    private readonly ILogger<ScreenerUseCase>               _logger;

    public ScreenerUseCase(
        ITickerServiceFactory                  tickerServiceFactory,
        Abstractions.Exchange.IInstrumentServiceFactory instrumentServiceFactory,
        ILogger<ScreenerUseCase>               logger)
    {
        _tickerServiceFactory     = tickerServiceFactory;
        _instrumentServiceFactory = instrumentServiceFactory;
        _logger                   = logger;
    }

    /// <summary>
    /// Delegates to the ticker factory, so the list reflects where tickers can be fetched, not
    /// where instruments can.
    /// </summary>
    public IReadOnlyList<string> GetSupportedExchanges()
        => _tickerServiceFactory.GetSupportedExchanges();

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
        => _tickerServiceFactory.GetSupportedMarketTypes(exchangeId);

    /// <summary>
    /// Returns rows in sort order, or in fetch order (pairs in selection order, tickers in service
    /// order) when sortColumns is empty. Cancellation is absorbed by the fetch helpers, so a
    /// cancelled call returns the rows from pairs that still produced data rather than throwing.
    /// </summary>
    public async Task<IReadOnlyList<ScreenerRow>> Execute(
        IReadOnlyList<(string ExchangeId, MarketType MarketType)> selections,
        ScreenerFilter?                                            filter,
        IReadOnlyList<(ScreenerSortField Field, bool Descending)>  sortColumns,
        MarketStatusFilter                                         marketStatusFilter = MarketStatusFilter.Active,
        CancellationToken                                          cancellationToken  = default,
        Func<string, MarketType, string, ScreenerTimeFrame, TimeframeStats?>? overlayLookup = null)
    {
        _logger.LogInformation("Screener.Execute: запрос по {Count} парам бирж/рынков", selections.Count);

        // Each task carries its own exchange and market, so results can be used without matching
        // them back to selections by index.
        var tickerTasks = new List<Task<(string ExchangeId, MarketType MarketType, IReadOnlyList<TickerData> Tickers)>>(selections.Count);
        var instrumentTasks = new List<Task<(string ExchangeId, MarketType MarketType, IReadOnlyCollection<Instrument> Instruments)>>(selections.Count);

        foreach (var (exchangeId, marketType) in selections)
        {
            tickerTasks.Add(FetchTickers(exchangeId, marketType, cancellationToken));
            instrumentTasks.Add(FetchInstruments(exchangeId, marketType, cancellationToken));
        }

        // Neither helper lets an exception escape, so both task lists complete normally and the
        // Result reads below return at once without blocking.
        await Task.WhenAll(Task.WhenAll(tickerTasks), Task.WhenAll(instrumentTasks));

        var tickersResults = tickerTasks.Select(t => t.Result).ToArray();
        var instrumentsResults = instrumentTasks.Select(t => t.Result).ToArray();

        // Карта символ → инструмент (включая quoteAsset).
        // Ключ дополнительно включает биржу и рынок, чтобы одинаковые символы разных бирж и рынков не затирали друг друга.
        var instrumentMap =
            new Dictionary<(string Exchange, MarketType Market, string Symbol), Instrument>();
        // If a service returns the same symbol twice, the later instrument overwrites the earlier
        // one under the same key.
        foreach (var (exchangeId, marketType, instruments) in instrumentsResults)
            foreach (var instrument in instruments)
                instrumentMap[(exchangeId, marketType, instrument.Symbol.Value)] = instrument;

        // totalFetched counts every ticker received and onlyInCache counts tickers with no
        // matching instrument; both only feed the log lines.
        int totalFetched = 0;
        int onlyInCache  = 0;
        var rows = new List<ScreenerRow>();
        foreach (var (exchangeId, marketType, tickers) in tickersResults)
        {
            totalFetched += tickers.Count;
            foreach (var ticker in tickers)
            {
                // A missing instrument drops the ticker. When the instrument fetch for a pair
                // failed, was cancelled or had no service, its list is empty and every ticker of
                // that pair ends up here.
                if (!instrumentMap.TryGetValue((exchangeId, marketType, ticker.Symbol), out var instrument))
                {
                    onlyInCache++;
                    continue;
                }

                // Фильтр по статусу листинга применяется до остальных фильтров.
                if (marketStatusFilter == MarketStatusFilter.Active   && instrument.IsPreLaunch) continue;
                // Active drops pre-launch instruments, PreLaunch keeps only them, and any other
                // filter value keeps both.
                if (marketStatusFilter == MarketStatusFilter.PreLaunch && !instrument.IsPreLaunch) continue;

                // quoteAsset берём из параллельного instrumentService-запроса: тикер его не несёт.
                var tickerWithAsset = new TickerData(
                    ticker.Symbol,
                    ticker.LastPrice,
                    ticker.PriceChangePercent,
                    ticker.TradeCount,
                    ticker.QuoteVolume,
                    ticker.HighPrice,
                    ticker.LowPrice,
                    ticker.BidPrice,
                    ticker.AskPrice,
                    instrument.QuoteAsset);

                // Фильтруем только по полям 24h-снапшота.
                if (filter is not null && !filter.MatchesH24FieldsOnly(tickerWithAsset))
                    continue;

                // Each row keeps the exchange and market it came from, which the Exchange and
                // Market sort columns read.
                rows.Add(new ScreenerRow(
                    exchangeId,
                    marketType,
                    tickerWithAsset));
            }
        }

        // matched is the row count before sorting, and the filtered figure is derived from it:
        // with 500 tickers fetched, 20 without an instrument and 400 rows kept, 80 were dropped by
        // the status or 24h filter.
        int matched = rows.Count;
        if (onlyInCache > 0)
            _logger.LogInformation("Screener.Execute: {Count} тикеров из кеша не найдены среди списка инструментов", onlyInCache);

        // Sorting runs after all pairs are merged, so the order interleaves exchanges and markets
        // unless they are sort columns.
        SortRows(rows, sortColumns);

        // Produces a chain such as "QuoteVolume desc then Symbol asc" for the log, or "none" when
        // no columns are given.
        var sortName = sortColumns.Count > 0
            ? string.Join(" then ", sortColumns.Select(s => $"{s.Field} {(s.Descending ? "desc" : "asc")}"))
            : "none";
        _logger.LogInformation(
            "Screener.Execute: готово, вернули {Shown} строк ({Total} получено, {OnlyInCache} только в кеше, отфильтровано {Filtered}), сортировка по {SortName}",
            rows.Count, totalFetched, onlyInCache, totalFetched - onlyInCache - matched, sortName);

        return rows;
    }

    /// <summary>
    /// Запрашивает 24h-тикеры для одной пары <c>(биржа, рынок)</c>.
    /// При нехватке прав / недоступности API не валит весь запрос —
    /// возвращает пустой список, чтобы другие выбранные биржи отобразились.
    /// </summary>
    private async Task<(string ExchangeId, MarketType MarketType, IReadOnlyList<TickerData> Tickers)> FetchTickers(
        string            exchangeId,
        MarketType        marketType,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Screener.Execute: запрашиваем тикеры {Exchange}/{MarketType}", exchangeId, marketType);

        // The stopwatch covers the service lookup and the request; its elapsed time is logged on
        // success and on general failure, not on cancellation.
        var sw = Stopwatch.StartNew();
        try
        {
            var tickerService = _tickerServiceFactory.GetService(exchangeId, marketType);
            // A pair the factory cannot serve contributes no tickers and is logged as a warning,
            // not as an error.
            if (tickerService is null)
            {
                _logger.LogWarning("Screener.Execute: сервис тикеров не найден для {Exchange}/{MarketType} — пропускаем", exchangeId, marketType);
                return (exchangeId, marketType, Array.Empty<TickerData>());
            }

            var tickers = await tickerService.GetTickers(cancellationToken);
            sw.Stop();
            _logger.LogInformation(
                "Screener.Execute: получено {Count} тикеров {Exchange}/{MarketType} за {ElapsedMs} мс",
                tickers.Count, exchangeId, marketType, sw.ElapsedMilliseconds);

            return (exchangeId, marketType, tickers);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged at information level and not rethrown, so Execute still
            // finishes with the other pairs' results.
            _logger.LogInformation("Screener.Execute: {Exchange}/{MarketType} — отменено пользователем", exchangeId, marketType);
            return (exchangeId, marketType, Array.Empty<TickerData>());
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex,
                "Screener.Execute: не удалось получить тикеры {Exchange}/{MarketType} за {ElapsedMs} мс — возвращаем пустой список (другие биржи не пострадают)",
                exchangeId, marketType, sw.ElapsedMilliseconds);

            return (exchangeId, marketType, Array.Empty<TickerData>());
        }
    }

    /// <summary>
    /// Запрашивает список инструментов для одной пары <c>(биржа, рынок)</c>.
    /// Нужен, чтобы добавить к тикерам <c>quoteAsset</c> и статус листинга,
    /// которых публичный 24h-тикер не возвращает.
    /// При ошибке не валит весь запрос: возвращает пустой список,
    /// и тикеры этой пары в результат не попадают.
    /// </summary>
    private async Task<(string ExchangeId, MarketType MarketType, IReadOnlyCollection<Instrument> Instruments)> FetchInstruments(
        string            exchangeId,
        MarketType        marketType,
        CancellationToken cancellationToken)
    {
        try
        {
            // Unlike FetchTickers, this helper logs no timing; a missing service or any failure
            // leaves the pair with an empty instrument list.
            var instrumentService = _instrumentServiceFactory.GetService(exchangeId, marketType);
            if (instrumentService is null)
            {
                _logger.LogWarning("Screener.Execute: сервис инструментов не найден для {Exchange}/{MarketType} — quoteAsset считаем USDT", exchangeId, marketType);
                return (exchangeId, marketType, Array.Empty<Instrument>());
            }

            var instruments = await instrumentService.GetInstruments(cancellationToken);
            _logger.LogDebug(
                "Screener.Execute: получено {Count} инструментов {Exchange}/{MarketType} для определения quoteAsset",
                instruments.Count, exchangeId, marketType);

            return (exchangeId, marketType, instruments);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is returned silently here; the empty list makes Execute drop every
            // ticker of this pair.
            return (exchangeId, marketType, Array.Empty<Instrument>());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Screener.Execute: не удалось получить инструменты {Exchange}/{MarketType} для quoteAsset — считаем USDT",
                exchangeId, marketType);

            return (exchangeId, marketType, Array.Empty<Instrument>());
        }
    }

    /// <summary>
    /// Сортирует <paramref name="rows"/> по цепочке колонок.
    /// Пустой список колонок — порядок не меняется (порядок источника).
    /// Desc задаётся через инверсию знака сравнения, а не post-reversal.
    /// </summary>
    private static void SortRows(
        List<ScreenerRow>                                 rows,
        IReadOnlyList<(ScreenerSortField Field, bool Descending)> sortColumns)
    {
        if (sortColumns.Count == 0)
            return;

        // List.Sort is not stable, so rows equal on every listed column may come out in any
        // relative order. Example with QuoteVolume desc then Symbol asc: volumes 10 and 20 compare
        // as -1, negated to 1, so the 20 row goes first; equal volumes fall through to Symbol
        // ascending.
        rows.Sort((a, b) =>
        {
            foreach (var (field, descending) in sortColumns)
            {
                // The first column that tells the rows apart decides; later columns only break
                // ties.
                var cmp = Compare(a, b, field);
                if (cmp != 0)
                    return descending ? -cmp : cmp;
            }
            return 0;
        });
    }

    /// <summary>
    /// Exchange and Symbol compare ordinally ignoring case, so "btcusdt" and "BTCUSDT" tie; Market
    /// compares by the enum's underlying value; numeric columns use their own CompareTo. A field
    /// not listed returns 0, so it never decides the order and the chain moves on to the next
    /// column.
    /// </summary>
    private static int Compare(ScreenerRow a, ScreenerRow b, ScreenerSortField field) =>
        field switch
        {
            ScreenerSortField.Exchange            => string.Compare(a.ExchangeId, b.ExchangeId, StringComparison.OrdinalIgnoreCase),
            ScreenerSortField.Market              => a.MarketType.CompareTo(b.MarketType),
            ScreenerSortField.Symbol              => string.Compare(a.Ticker.Symbol, b.Ticker.Symbol, StringComparison.OrdinalIgnoreCase),
            ScreenerSortField.PriceChangePercent  => a.Ticker.PriceChangePercent.CompareTo(b.Ticker.PriceChangePercent),
            ScreenerSortField.TradeCount          => a.Ticker.TradeCount.CompareTo(b.Ticker.TradeCount),
            ScreenerSortField.QuoteVolume         => a.Ticker.QuoteVolume.CompareTo(b.Ticker.QuoteVolume),
            ScreenerSortField.SpreadPercent       => a.Ticker.SpreadPercent.CompareTo(b.Ticker.SpreadPercent),
            ScreenerSortField.Natr                => a.Ticker.NatrPercent.CompareTo(b.Ticker.NatrPercent),
            _                                     => 0,
        };
}
