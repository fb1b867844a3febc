/*
 * Tracks Hyperliquid spot positions per symbol, built from the account's own trades. One tracker
 * per symbol is kept and shared by all subscribers. A subscription first listens for standalone
 * trade fills and buffers them. If the tracker is not initialized, it loads cursor-paged trade
 * history, publishes a starting position, then applies the buffered fills and all later ones. Live
 * fills are wrapped as IUserTrade, so history and fills pass through the same tracker logic. A
 * reset for this exchange clears every tracker in place, and the all-positions stream yields
 * nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Collections.Generic;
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

namespace TradeSystem.Services.Hyperliquid.Spot.Position;

/// <summary>
/// Потоковый сервис позиций Hyperliquid Spot.
///
/// Hyperliquid Spot — НЕ маржинальный рынок: позиция строится из сделок аккаунта.
///
/// Жизненный цикл (отложенная инициализация):
///  - трекер строится одной HTTP-сверкой истории сделок (до 6 страниц по 2000 сделок),
///    затем обновляется fill'ами из потока execution reports;
///  - сабскрайбер «все позиции» позицию не создаёт.
/// </summary>
public sealed class HyperliquidSpotPositionStreamService(
    IUserDataStreamService userDataStream,
    IUserTradeHistoryService tradeHistory,
    ILogger<HyperliquidSpotPositionStreamService> logger)
    : IPositionStreamService, IActiveConnectionAwareReset
{
    private const string Tag = "[Service] [Hyperliquid] [Spot] [Position]";

    public bool SupportsPositions => true;

    /// <summary>
    /// The symbol key is case-insensitive, so "abcusdc" and "ABCUSDC" share one tracker. Entries
    /// are never removed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpotPositionTracker> _trackers = new(StringComparer.OrdinalIgnoreCase);

    private const int PageSize = 2000;
    /// <summary>
    /// History load is bounded at 6 requests of up to 2000 trades, so at most 12000 trades are
    /// fetched before deduplication.
    /// </summary>
    private const int MaxPages = 6;

    public IObservable<IPosition> SubscribeAllPositions()
    {
        // Completes at once with no values, so an all-positions subscriber never causes a tracker
        // to be created.
        return Observable.Empty<IPosition>();
    }

    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // Any other exchange id, compared ignoring case, is a no-op.
        if (!string.Equals(exchangeId, "Hyperliquid", StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        // Trackers are reset but kept, so live subscriptions keep the same tracker objects and
        // continue publishing from the reset state.
        foreach (var tracker in _trackers.Values)
            tracker.Reset();

        logger.LogInformation("{Tag} ResetForExchange: сброшено trackers={Count}", Tag, _trackers.Count);
        return Task.CompletedTask;
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        // Without instrument metadata the base is the symbol minus a trailing USDC, and the quote
        // defaults to USDC. For example, "ABCUSDC" gives base "ABC", and "ABCETH" stays "ABCETH".
        var baseAsset = !string.IsNullOrEmpty(instrument.BaseAsset)
            ? instrument.BaseAsset
            : StripQuote(symbol);
        var quoteAsset = !string.IsNullOrEmpty(instrument.QuoteAsset)
            ? instrument.QuoteAsset
            : "USDC";

        logger.LogInformation("{Tag} Подписка на позицию: {Symbol}", Tag, symbol);

        // The body runs once per subscriber. The returned disposables end that subscriber's fill
        // subscription when it unsubscribes.
        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            var disposables = new CompositeDisposable();

            try
            {
                // The factory runs only when no tracker exists yet. A later subscriber's base and
                // quote assets are ignored for an existing symbol.
                var tracker = _trackers.GetOrAdd(symbol,
                    s => new SpotPositionTracker(s, baseAsset, quoteAsset, logger));

                // Fills are taken from before the history load and held until the first value is
                // out, so a fill made in between is not lost; one the history already holds is
                // skipped by the tracker by its trade id.
                var heldReports = new List<IExecutionReport>();
                // The holding flag and the buffer are both guarded by the lock on the buffer. A
                // fill is therefore either queued or applied live, never both.
                var holding = true;
                // Only trade executions for this symbol that are standalone fills with a positive
                // executed quantity reach the tracker.
                disposables.Add(userDataStream.SubscribeExecutionReports()
                    .Where(r => string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                                && r.ExecutionType == ExecutionType.Trade
                                && r.IsStandaloneFill
                                && r.LastExecutedQuantity > 0m)
                    .Subscribe(
                        report =>
                        {
                            lock (heldReports)
                            {
                                if (holding)
                                    heldReports.Add(report);
                                else
                                    ProcessFill(tracker, report, observer);
                            }
                        },
                        exception =>
                        {
                            // A stream error is forwarded to the subscriber, which ends its
                            // position stream.
                            logger.LogError(exception, "{Tag} Ошибка execution reports: {Symbol}", Tag, symbol);
                            observer.OnError(exception);
                        }));

                // HTTP-сверка истории сделок выполняется один раз за время жизни трекера
                if (!tracker.IsInitialized)
                    await InitializeFromHistoryAsync(tracker, symbol, cancellationToken)
                        .ConfigureAwait(false);

                // The first value is published before held fills are applied, so a subscriber
                // always receives a starting position, even when history failed and the tracker
                // was reset to empty.
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                logger.LogInformation("{Tag} Начальная позиция {Symbol}: Qty={Qty}, Entry={Entry}",
                    Tag, symbol, tracker.Quantity, tracker.EntryPrice);

                // The flag flips and the buffer drains under one lock. A fill racing the drain
                // waits and is applied after the queued fills, keeping arrival order.
                lock (heldReports)
                {
                    holding = false;
                    foreach (var report in heldReports)
                        ProcessFill(tracker, report, observer);
                    heldReports.Clear();
                }
            }
            catch (Exception ex)
            {
                // This also receives the cancellation rethrown by the history load and forwards it
                // as an error.
                logger.LogError(ex, "{Tag} Ошибка инициализации: {Symbol}", Tag, symbol);
                observer.OnError(ex);
            }

            // The fill subscription is returned even after an error, so it is still disposed on
            // unsubscribe.
            return disposables;
        });
    }

    private async Task InitializeFromHistoryAsync(SpotPositionTracker tracker, string symbol, CancellationToken cancellationToken)
    {
        // дедуп по TradeId: страницы могут перекрываться — без него удвоятся дельты
        var byTradeId = new Dictionary<long, IUserTrade>();
        try
        {
            string? cursor = null;
            var page = 0;
            // The page counter advances only when a next cursor exists. Three linked pages cost
            // three requests, and an endless cursor chain stops after six.
            while (page < MaxPages)
            {
                // Cancellation is checked only between pages. The history request itself takes no
                // token, so a request in flight runs to completion.
                cancellationToken.ThrowIfCancellationRequested();
                var (trades, nextCursor) = await tradeHistory.GetTradeHistoryByCursor(symbol, cursor, PageSize)
                    .ConfigureAwait(false);
                foreach (var t in trades)
                    byTradeId[t.TradeId] = t;

                if (nextCursor == null) break;
                cursor = nextCursor;
                page++;
            }

            // An empty history resets the tracker instead of initializing it from an empty list.
            if (byTradeId.Count > 0)
            {
                // Sorting by time, with trade id breaking ties, replays trades oldest first
                // regardless of the order pages returned them.
                tracker.InitializeFromTrades(byTradeId.Values.OrderBy(t => t.Time).ThenBy(t => t.TradeId).ToList());
                logger.LogInformation("{Tag} История {Symbol}: {Count} сделок, Qty={Qty}, Entry={Entry}",
                    Tag, symbol, byTradeId.Count, tracker.Quantity, tracker.EntryPrice);
            }
            else
            {
                tracker.Reset();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Tag} Ошибка загрузки истории: {Symbol}", Tag, symbol);
            // Any non-cancellation failure leaves the tracker empty. The subscriber still receives
            // a zero starting position.
            tracker.Reset();
        }
    }

    /// <summary>
    /// Every fill publishes a value, whether or not the tracker accepted it.
    /// </summary>
    private void ProcessFill(SpotPositionTracker tracker, IExecutionReport report, IObserver<IPosition> observer)
    {
        try
        {
            // execution report → SpotPositionTracker едино
            // с историей сделок (одна формула дельты позиции)
            var trade = new FillTrade(report);

            if (!tracker.ProcessTrade(trade))
            {
                // сделка трекером не принята — позиция не меняется, публикуем текущее состояние
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                return;
            }

            logger.LogInformation("{Tag} Сделка {Symbol} {Side} {Qty}@{Price} → Qty={PosQty}, Entry={Entry}",
                Tag, report.Symbol, report.Side, report.LastExecutedQuantity, report.LastExecutedPrice,
                tracker.Quantity, tracker.EntryPrice);

            observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
        }
        catch (Exception ex)
        {
            // Errors here are logged, not forwarded, so one bad fill does not end the subscriber's
            // stream.
            logger.LogError(ex, "{Tag} Ошибка обработки сделки: {Symbol}", Tag, report.Symbol);
        }
    }

    /// <summary>fill spot-ордера</summary>
    private sealed class FillTrade(IExecutionReport r) : IUserTrade
    {
        /// <summary>
        /// Each value is copied from the report once, when the wrapper is built.
        /// </summary>
        public string Symbol { get; } = r.Symbol;
        public long TradeId { get; } = r.TradeId;
        public long OrderId { get; } = r.OrderId;
        public OrderSide Side { get; } = r.Side;
        public decimal Price { get; } = r.LastExecutedPrice;
        public decimal Quantity { get; } = r.LastExecutedQuantity;
        /// <summary>
        /// Fills carry no realized profit here, so this is always zero.
        /// </summary>
        public decimal RealizedPnl => 0m;
        public decimal Commission { get; } = r.CommissionAmount;
        /// <summary>
        /// A null commission asset becomes an empty string, as the interface's non-null type
        /// requires.
        /// </summary>
        public string CommissionAsset { get; } = r.CommissionAsset ?? string.Empty;
        public long Time { get; } = r.TransactionTime;
        public bool IsMaker { get; } = r.IsMaker;
        /// <summary>
        /// Spot fills have no position side, so this is always null.
        /// </summary>
        public string? PositionSide => null;
    }

    /// <summary>
    /// The match ignores case, so "abcusdc" gives "abc". A symbol that is exactly "USDC" gives an
    /// empty base.
    /// </summary>
    private static string StripQuote(string symbol)
        => symbol.EndsWith("USDC", StringComparison.OrdinalIgnoreCase)
            ? symbol[..^"USDC".Length]
            : symbol;
}
