/*
 * Keeps a per-symbol spot position for MEXC and streams it as position snapshots. Every
 * subscription to a symbol shares one tracker, counted per subscriber under a lock. The tracker is
 * filled once from the paged trade history and then updated from live trade execution reports.
 * Live fills that arrive before the history load and first snapshot are held back, then applied in
 * arrival order. A session reset for the MEXC exchange id clears every cached tracker in place,
 * and the last unsubscribe drops the symbol's tracker so the next subscription reloads history.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Common.Spot.Position;

namespace TradeSystem.Services.Mexc.Spot.Position;

/// <summary>Сервис потоков позиций для спота MEXC.</summary>
public sealed class MexcSpotPositionStreamService(
    IUserDataStreamService userDataStreamService,
    IUserTradeHistoryService tradeHistoryService,
    ILogger<MexcSpotPositionStreamService> logger) : IPositionStreamService, IActiveConnectionAwareReset
{
    /// <summary>
    /// Page size sent with each cursor request while the history is loaded.
    /// </summary>
    private const int TradePageSize = 100;
    private readonly IUserDataStreamService _userDataStreamService =
        userDataStreamService ?? throw new ArgumentNullException(nameof(userDataStreamService));
    private readonly IUserTradeHistoryService _tradeHistoryService =
        tradeHistoryService ?? throw new ArgumentNullException(nameof(tradeHistoryService));
    private readonly ILogger<MexcSpotPositionStreamService> _logger =
        logger ?? throw new ArgumentNullException(nameof(logger));
    /// <summary>
    /// Keyed by the exact symbol string, so keys are case-sensitive here while the live report
    /// filter compares symbols ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpotPositionTracker> _trackers = new();
    /// <summary>
    /// Changed only under _subscriberLock, together with adds and removes in _trackers, so a
    /// tracker and its count appear and disappear as a pair.
    /// </summary>
    private readonly Dictionary<string, int> _subscriberCounts = new();
    private readonly object _subscriberLock = new();

    /// <inheritdoc />
    public bool SupportsPositions => true;

    /// <inheritdoc />
    public IObservable<IPosition> SubscribeAllPositions()
    {
        // Для спота нет полного потока позиций по всем символам без подписки на каждый.
        return Observable.Empty<IPosition>();
    }

    /// <inheritdoc />
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // Any other exchange id is ignored, compared ignoring case.
        if (!string.Equals(exchangeId, MexcSpotConstants.ExchangeId, StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        var n = 0;
        // Trackers are reset rather than removed, so open subscriptions keep using the same
        // instances; n only feeds the log.
        foreach (var tracker in _trackers.Values)
        {
            tracker.Reset();
            n++;
        }

        _logger.LogInformation(
            "MexcSpot SessionReset: сброшено трекеров спотовых позиций: {Count}.",
            n);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        // Fallback when the instrument carries no assets, e.g. "ETHBTC" gives base "ETH" and quote
        // "BTC".
        var baseAsset = !string.IsNullOrEmpty(instrument.BaseAsset) ? instrument.BaseAsset : ExtractBaseAsset(symbol);
        var quoteAsset = !string.IsNullOrEmpty(instrument.QuoteAsset) ? instrument.QuoteAsset : ExtractQuoteAsset(symbol);

        _logger.LogInformation("Подписка на позиции (спот, трекер) для инструмента {Symbol}.", symbol);

        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            var disposables = new CompositeDisposable();
            try
            {
                SpotPositionTracker tracker;
                lock (_subscriberLock)
                {
                    tracker = _trackers.GetOrAdd(symbol, _ => new SpotPositionTracker(symbol, baseAsset, quoteAsset, _logger));
                    // The first subscriber sets the count to 1 and each later one adds 1.
                    _subscriberCounts[symbol] = _subscriberCounts.TryGetValue(symbol, out var count) ? count + 1 : 1;
                }
                // Registered straight after counting, so the count is released on unsubscribe even
                // if a later step throws.
                disposables.Add(Disposable.Create(() => ReleaseTracker(symbol)));

                // Fills are taken from before the history load and held until the initial snapshot
                // is out, so a fill made in between is not lost; one the history already holds is
                // skipped by its trade id.
                var heldReports = new List<IExecutionReport>();
                var holding = true;
                var subscription = _userDataStreamService.SubscribeExecutionReports()
                    .Where(rep => string.Equals(rep.Symbol, symbol, StringComparison.OrdinalIgnoreCase) && rep.ExecutionType == ExecutionType.Trade)
                    .Subscribe(
                        report =>
                        {
                            // Locking the list serializes this callback with the flush below, so a
                            // report that arrives during the flush waits and is applied after the
                            // held ones.
                            lock (heldReports)
                            {
                                if (holding)
                                    heldReports.Add(report);
                                else
                                    ProcessExecutionReport(tracker, report, observer);
                            }
                        },
                        ex => {
                            _logger.LogError(ex, "Ошибка в потоке исполнений спотового трекера для {Symbol}", symbol);
                            // A failure of the live stream ends this position stream with that
                            // error.
                            observer.OnError(ex);
                        });

                disposables.Add(subscription);

                // History is loaded only once per tracker, which is dropped when its last subscriber
                // leaves; later subscribers get the cached state immediately.
                if (!tracker.IsInitialized)
                {
                    // Cancellation is rethrown from here and reaches the catch below.
                    await InitializeTrackerFromHistoryAsync(tracker, symbol, cancellationToken).ConfigureAwait(false);
                }

                // The initial snapshot is emitted before the held fills are applied, so a
                // subscriber always gets a position even when no trade arrives.
                var initialPosition = SpotPosition.FromTracker(tracker, tracker.EntryPrice);
                observer.OnNext(initialPosition);

                // Holding is switched off under the same lock the callback takes, so no report is
                // both held and processed, and none is dropped.
                lock (heldReports)
                {
                    holding = false;
                    foreach (var report in heldReports)
                        ProcessExecutionReport(tracker, report, observer);
                    heldReports.Clear();
                }

                disposables.Add(Disposable.Create(() => _logger.LogInformation("Отписка от позиций трекера {Symbol}.", symbol)));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка подписки на позиции спотового трекера {Symbol}", symbol);
                // Any failure here, including cancellation, goes to the observer; the disposables
                // are still returned so the subscriber count is released.
                observer.OnError(ex);
            }

            return disposables;
        });
    }

    /// <summary>
    /// Reverses the counting in SubscribePosition: a count of 2 becomes 1 and the tracker stays,
    /// while a count of 1 removes both the count and the tracker, so the next subscription loads
    /// history again. A symbol with no count is left alone.
    /// </summary>
    private void ReleaseTracker(string symbol)
    {
        lock (_subscriberLock)
        {
            if (!_subscriberCounts.TryGetValue(symbol, out var count))
                return;
            if (count > 1)
            {
                _subscriberCounts[symbol] = count - 1;
                return;
            }
            _subscriberCounts.Remove(symbol);
            _trackers.TryRemove(symbol, out _);
        }
    }

    /// <summary>Инициализирует трекер по полной постраничной истории сделок MEXC.</summary>
    private async Task InitializeTrackerFromHistoryAsync(SpotPositionTracker tracker, string symbol, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Инициализация трекера {Symbol}: постраничная загрузка с первой страницы до конца истории…", symbol);
            var paged = await ForwardTradeHistoryPaginator
                .LoadAllAsync(
                    async (cursor, ct) =>
                    {
                        var (trades, next) = await _tradeHistoryService
                            .GetTradeHistoryByCursor(symbol, cursor, TradePageSize)
                            .ConfigureAwait(false);
                        return new ForwardPaginationPage { Fills = trades, NextCursor = next };
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            // An incomplete load is only logged; the fills gathered before the failure are still
            // applied.
            if (!paged.IsComplete)
                _logger.LogWarning(paged.LastError, "Инициализация трекера {Symbol}: загрузка истории прервана, фрагментов: {N}, загружено {Pages} стр. Последний курсор: {Cursor}",
                    symbol, paged.Fills.Count, paged.PagesLoaded, paged.FailedCursor ?? "<нет>");

            if (paged.Fills.Count > 0)
            {
                // Sorted by Time ascending so the tracker replays fills oldest first, whatever
                // order the pages came in.
                var tradesList = paged.Fills.OrderBy(t => t.Time).ToList();

                tracker.InitializeFromTrades(tradesList);

                _logger.LogInformation("Трекер {Symbol} инициализирован по {Count} исполнений ({Pages} стр.) В кэше: {Qty} @ {Entry}.", symbol, tradesList.Count, paged.PagesLoaded, tracker.Quantity, tracker.EntryPrice);
            }
            else
            {
                _logger.LogInformation("У {Symbol} нет истории сделок. Трекер начинает пустым.", symbol);
                // With no fills the tracker is reset, so it starts from an empty state.
                tracker.Reset();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other error is logged and the tracker starts from zero, so the subscription
            // continues with an empty position instead of failing.
            _logger.LogError(ex, "Ошибка инициализации трекера для {Symbol}. Начинаем с нуля.", symbol);
            tracker.Reset();
        }
    }

    private void ProcessExecutionReport(SpotPositionTracker tracker, IExecutionReport report, IObserver<IPosition> observer)
    {
        try
        {
            // Wraps the report as an IUserTrade so live fills go through the same tracker path as
            // the history trades; a null commission asset becomes an empty string.
            var trade = new ExecutionTrade(
                report.Symbol,
                report.TradeId,
                report.OrderId,
                report.Side,
                report.LastExecutedPrice,
                report.LastExecutedQuantity,
                report.CommissionAmount,
                report.CommissionAsset ?? string.Empty,
                report.TransactionTime,
                report.IsMaker);

            var success = tracker.ProcessTrade(trade);

            // When the tracker returns false, the current unchanged state is still emitted, but
            // without the update log.
            if (!success)
            {
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                return;
            }

            var position = SpotPosition.FromTracker(tracker, tracker.EntryPrice);

            _logger.LogInformation(
                "Обновление позиции по {Symbol}, Сторона: {Side}, Кол-во: {Qty}, Цена: {Price}.",
                report.Symbol, report.Side, report.LastExecutedQuantity, report.LastExecutedPrice);

            observer.OnNext(position);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обработке отчета об исполнении {Symbol}", report.Symbol);
        }
    }

    /// <summary>Извлекает базовый актив из торговой пары.</summary>
    private static string ExtractBaseAsset(string symbol)
    {
        // Suffixes are checked in this order, e.g. "ETHBTC" gives "ETH". A symbol equal to a
        // suffix, such as "USDT", gives an empty base.
        var knownQuotes = new[] { "USDT", "USDC", "USD", "BTC", "ETH" };
        foreach (var quote in knownQuotes)
        {
            if (symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase))
            {
                return symbol.Substring(0, symbol.Length - quote.Length);
            }
        }

        // With no known suffix the last four characters are cut, e.g. "ABCDEFGH" gives "ABCD"; a
        // symbol of four characters or fewer is returned whole.
        return symbol.Length > 4 ? symbol.Substring(0, symbol.Length - 4) : symbol;
    }

    /// <summary>Извлекает котируемый актив из торговой пары.</summary>
    private static string ExtractQuoteAsset(string symbol)
    {
        var knownQuotes = new[] { "USDT", "USDC", "USD", "BTC", "ETH" };
        foreach (var quote in knownQuotes)
        {
            if (symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase))
            {
                // Returns the list's upper-case spelling, e.g. "ethusdt" gives "USDT".
                return quote;
            }
        }

        // The fallback keeps the last four characters. A symbol of four characters or fewer is
        // returned whole, so base and quote are then the same string.
        return symbol.Length > 4 ? symbol.Substring(symbol.Length - 4) : symbol;
    }

    /// <summary>Адаптер <see cref="IUserTrade"/> для исполнений спотового трекера MEXC.</summary>
    private sealed class ExecutionTrade(
        string symbol,
        long tradeId,
        long orderId,
        TradeSystem.Core.UserData.OrderSide side,
        decimal price,
        decimal quantity,
        decimal commission,
        string commissionAsset,
        long time,
        bool isMaker) : IUserTrade
    {
        public string Symbol => symbol;

        public long TradeId => tradeId;

        public long OrderId => orderId;

        public TradeSystem.Core.UserData.OrderSide Side => side;

        public decimal Price => price;

        public decimal Quantity => quantity;

        /// <summary>
        /// Always zero for trades built from live reports.
        /// </summary>
        public decimal RealizedPnl => 0m;

        public decimal Commission => commission;

        public string CommissionAsset => commissionAsset;

        public long Time => time;

        public bool IsMaker => isMaker;

        /// <summary>
        /// Always null, as these trades carry no position side.
        /// </summary>
        public string? PositionSide => null;
    }
}
