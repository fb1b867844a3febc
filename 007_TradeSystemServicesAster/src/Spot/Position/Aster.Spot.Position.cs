/*
 * Keeps a per-symbol spot long position with cost basis and exposes it as an observable stream.
 * SubscribePosition subscribes to execution reports first and holds them. If the shared tracker is
 * not yet initialized, it loads the symbol's full trade history through forward pagination. It
 * then emits a starting snapshot, replays the held fills and switches to live processing. Trackers
 * live in one dictionary shared by all subscriptions and stay there. ResetForExchangeAsync only
 * resets their state when the active Aster account changes. SubscribeAllPositions yields an empty
 * stream, so positions come only from per-symbol subscriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Common.Spot.Position;

namespace TradeSystem.Services.Aster.Spot.Position;

/// <summary>
/// Потоковая позиция для Aster Spot: реальная long-позиция по базовому активу с историческим cost
/// basis (avgPrice), восстановленная через UserTrades и пополняемая по realtime executionReport.
/// Реализует <see cref="IActiveConnectionAwareReset"/>, чтобы при переключении аккаунта
/// сбрасывались пер-символьные трекинги из предыдущего аккаунта.
/// </summary>
public sealed class AsterSpotPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset
{
    /// <summary>
    /// Page size for history requests. A page this full signals that more trades may follow.
    /// </summary>
    private const int PageSize = 1000;

    private readonly IUserDataStreamService _userDataStream;
    private readonly IUserTradeHistoryService _tradeHistory;
    private readonly ILogger<AsterSpotPositionStreamService> _logger;

    /// <summary>
    /// One tracker per symbol, matched without regard to case, so "btcusdt" and "BTCUSDT" share
    /// state. Trackers are never removed, only reset.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpotPositionTracker> _trackers
        = new(StringComparer.OrdinalIgnoreCase);

    public bool SupportsPositions => true;

    public AsterSpotPositionStreamService(
        IUserDataStreamService userDataStream,
        IUserTradeHistoryService tradeHistory,
        ILogger<AsterSpotPositionStreamService> logger)
    {
        _userDataStream = userDataStream;
        _tradeHistory = tradeHistory;
        _logger = logger;
    }

    public IObservable<IPosition> SubscribeAllPositions()
        => Observable.Empty<IPosition>();

    /// <summary>
    /// Реализация <see cref="IActiveConnectionAwareReset"/>: сбрасывает все Spot-трекинги при смене
    /// активного аккаунта на Aster.
    /// </summary>
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // Only the id "Aster", in any case, triggers a reset; any other exchange id is a no-op.
        if (!string.Equals(exchangeId, "Aster", StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        // Trackers are reset in place rather than removed, so the logged count is every tracker
        // ever created, not only those that held a position.
        foreach (var tracker in _trackers.Values)
        {
            tracker.Reset();
        }

        _logger.LogInformation(
            "[Service] [Aster] [Spot] [Position] ResetForExchange: сброшено trackers={Count}",
            _trackers.Count);

        return Task.CompletedTask;
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        // Without a base asset on the instrument, a trailing USDT is stripped: "BTCUSDT" gives
        // "BTC". A symbol such as "ETHBTC" is left whole.
        var baseAsset = !string.IsNullOrEmpty(instrument.BaseAsset)
            ? instrument.BaseAsset
            : StripQuote(symbol);
        var quoteAsset = !string.IsNullOrEmpty(instrument.QuoteAsset)
            ? instrument.QuoteAsset
            : "USDT";

        _logger.LogInformation(
            "[Service] [Aster] [Spot] [Position] Подписка на позицию: {Symbol}",
            symbol);

        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            // Fills are taken from before the history load and held until the initial snapshot is
            // out, so a fill made in between is not lost; one the history already holds is skipped
            // by its trade id.
            var heldReports = new List<IExecutionReport>();
            var holding = true;
            var subscription = new CompositeDisposable();
            try
            {
                // The factory runs only the first time a symbol is seen. Later subscriptions reuse
                // that tracker and ignore their own base and quote assets.
                var tracker = _trackers.GetOrAdd(
                    symbol,
                    s => new SpotPositionTracker(s, baseAsset, quoteAsset, _logger));

                subscription.Add(
                    _userDataStream.SubscribeExecutionReports()
                        .Where(r =>
                            string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                            r.ExecutionType == ExecutionType.Trade)
                        .Subscribe(
                            report =>
                            {
                                // The lock makes this callback and the flush below take turns. A
                                // fill is therefore either held and replayed or processed live,
                                // never both and never lost, and observer calls stay serialized.
                                lock (heldReports)
                                {
                                    if (holding)
                                        heldReports.Add(report);
                                    else
                                        ProcessFill(tracker, report, observer);
                                }
                            },
                            error =>
                            {
                                _logger.LogError(error,
                                    "[Service] [Aster] [Spot] [Position] Ошибка execution reports: {Symbol}",
                                    symbol);
                                // A failure of the report stream is logged and then ends this
                                // position stream with the same error.
                                observer.OnError(error);
                            }));

                // A tracker already initialized by an earlier subscription is reused without
                // reloading history.
                if (!tracker.IsInitialized)
                {
                    await InitializeFromHistoryAsync(tracker, symbol, cancellationToken)
                        .ConfigureAwait(false);
                }

                // The snapshot goes out before the held fills are replayed, so subscribers see the
                // baseline first and then each later change. After a failed history load this is
                // the reset tracker's state.
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                _logger.LogInformation(
                    "[Service] [Aster] [Spot] [Position] Начальная позиция {Symbol}: Qty={Qty}, Entry={Entry}",
                    symbol, tracker.Quantity, tracker.EntryPrice);

                lock (heldReports)
                {
                    holding = false;
                    foreach (var report in heldReports)
                        ProcessFill(tracker, report, observer);
                    heldReports.Clear();
                }

                // Disposing the caller's subscription disposes the execution-report subscription
                // it holds.
                return subscription;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[Service] [Aster] [Spot] [Position] Ошибка инициализации: {Symbol}",
                    symbol);
                // Any failure, including a cancelled history load rethrown below, tears down the
                // report subscription and is passed to the observer as an error.
                subscription.Dispose();
                observer.OnError(ex);
                return Disposable.Empty;
            }
        });
    }

    /// <summary>
    /// Загружает всю торговую историю символа и инициализирует tracker.
    /// </summary>
    private async Task InitializeFromHistoryAsync(
        SpotPositionTracker tracker,
        string symbol,
        CancellationToken cancellationToken)
    {
        try
        {
            var history = await ForwardTradeHistoryPaginator.LoadAllAsync(
                async (cursor, ct) =>
                {
                    // A null cursor starts from trade id 0. Later cursors are decimal strings of
                    // the next id to fetch.
                    var fromId = cursor is null ? 0L : long.Parse(cursor);
                    var fills = await _tradeHistory
                        .GetTradeHistoryFromId(symbol, fromId, PageSize)
                        .ConfigureAwait(false);
                    // A full page moves the cursor past its highest id: ids 5000 to 5999 give
                    // "6000". A shorter page returns null and ends paging.
                    var next = fills.Count >= PageSize
                        ? (fills.Max(f => f.TradeId) + 1).ToString()
                        : null;
                    return new ForwardPaginationPage { Fills = fills, NextCursor = next };
                },
                cancellationToken).ConfigureAwait(false);

            // A partial load still seeds the tracker from whatever trades arrived, with only a
            // warning.
            if (!history.IsComplete)
            {
                _logger.LogWarning(history.LastError,
                    "[Service] [Aster] [Spot] [Position] История {Symbol} загружена частично: {Count} сделок за {Pages} страниц — cost basis может быть неточным",
                    symbol, history.Fills.Count, history.PagesLoaded);
            }

            if (history.Fills.Count > 0)
            {
                // Trades are replayed in time order. OrderBy is stable, so trades with equal times
                // keep their page order.
                var orderedTrades = history.Fills.OrderBy(t => t.Time).ToList();
                tracker.InitializeFromTrades(orderedTrades);

                _logger.LogInformation(
                    "[Service] [Aster] [Spot] [Position] История {Symbol}: {Count} сделок, Qty={Qty}, Entry={Entry}",
                    symbol, history.Fills.Count, tracker.Quantity, tracker.EntryPrice);
            }
            else
            {
                // No trades at all leaves the tracker in its reset state with no position.
                tracker.Reset();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, not swallowed, so the caller's catch reports it instead of
            // starting from an empty position.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Service] [Aster] [Spot] [Position] Ошибка загрузки истории: {Symbol}",
                symbol);
            // Any other load error is logged and the tracker is reset, so the stream starts from
            // an empty position rather than failing.
            tracker.Reset();
        }
    }

    private void ProcessFill(
        SpotPositionTracker tracker,
        IExecutionReport report,
        IObserver<IPosition> observer)
    {
        try
        {
            // Live fills are adapted to the same trade shape as history, so both go through the
            // tracker's single trade path.
            var trade = new FillTrade(report);
            var changed = tracker.ProcessTrade(trade);

            if (!changed)
            {
                // A fill that leaves the position unchanged still emits a snapshot, only without
                // the log line.
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                return;
            }

            _logger.LogInformation(
                "[Service] [Aster] [Spot] [Position] Сделка {Symbol} {Side} {Qty}@{Price} → Qty={PosQty}, Entry={Entry}",
                report.Symbol, report.Side, report.LastExecutedQuantity, report.LastExecutedPrice,
                tracker.Quantity, tracker.EntryPrice);

            observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, including an exception thrown by a subscriber's
            // OnNext. One bad fill does not end the stream.
            _logger.LogError(ex,
                "[Service] [Aster] [Spot] [Position] Ошибка обработки сделки: {Symbol}",
                report.Symbol);
        }
    }

    private static string StripQuote(string symbol)
    {
        const string quote = "USDT";
        // For example, "ethusdt" becomes "eth". The match ignores case, and the rest of the symbol
        // keeps its original case.
        return symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase)
            ? symbol[..^quote.Length]
            : symbol;
    }

    private sealed class FillTrade : IUserTrade
    {
        public FillTrade(IExecutionReport r)
        {
            Symbol = r.Symbol;
            TradeId = r.TradeId;
            OrderId = r.OrderId;
            Side = r.Side;
            // Uses the last execution's price and quantity, which describe this fill alone rather
            // than the order's cumulative totals.
            Price = r.LastExecutedPrice;
            Quantity = r.LastExecutedQuantity;
            Commission = r.CommissionAmount;
            // A null commission asset becomes an empty string to meet the non-null contract
            // property.
            CommissionAsset = r.CommissionAsset ?? string.Empty;
            Time = r.TransactionTime;
            IsMaker = r.IsMaker;
        }

        public string Symbol { get; }
        public long TradeId { get; }
        public long OrderId { get; }
        public OrderSide Side { get; }
        public decimal Price { get; }
        public decimal Quantity { get; }
        public decimal RealizedPnl => 0m;
        public decimal Commission { get; }
        public string CommissionAsset { get; }
        public long Time { get; }
        public bool IsMaker { get; }
        public string? PositionSide => null;
    }
}
