using System.Collections.Concurrent;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;

using TradeSystem.Core.UserData;
using TradeSystem.Services.Common.Spot.Position;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using TradeSystem.Abstractions.UserData;

namespace TradeSystem.Services.BingX.Spot.Position;

/// <summary>
/// Сервис для управления позициями на Spot рынке BingX (одна позиция в одну сторону)
/// Поддерживает множественные подписки на один символ + per-key trackers (BingX Spot audit C9)
/// </summary>
public sealed class BingXSpotPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset
{
    /// <summary>
    /// Page size doubles as the end-of-history signal: a page with fewer fills than this stops
    /// pagination.
    /// </summary>
    private const int TradeHistoryPageSize = 1000; // Maximum items per request
    private readonly IUserDataStreamService _userDataStreamService;
    private readonly IUserTradeHistoryService _tradeHistoryService;
    private readonly ILogger<BingXSpotPositionStreamService> _logger;
    
    // audit C9: per-key trackers вместо глобального _positions ConcurrentDictionary
    private readonly ConcurrentDictionary<string, SpotPositionTracker> _trackers = new();
    /// <summary>
    /// Last cumulative filled base quantity seen per order, so a repeated or out-of-order report
    /// for the same fill is not applied twice.
    /// </summary>
    private readonly ConcurrentDictionary<long, decimal> _lastAccBaseByOrder = new();
    private readonly Dictionary<string, int> _subscriberCounts = new();
    private readonly object _subscriberLock = new();

    public bool SupportsPositions => true;

    /// <summary>
    /// Always empty: positions are only published per symbol through SubscribePosition.
    /// </summary>
    public IObservable<IPosition> SubscribeAllPositions()
    {
        return Observable.Empty<IPosition>();
    }

    public BingXSpotPositionStreamService(
        IUserDataStreamService userDataStreamService,
        IUserTradeHistoryService tradeHistoryService,
        ILogger<BingXSpotPositionStreamService> logger)
    {
        _userDataStreamService = userDataStreamService ?? throw new ArgumentNullException(nameof(userDataStreamService));
        _tradeHistoryService = tradeHistoryService ?? throw new ArgumentNullException(nameof(tradeHistoryService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Подписывается на изменения позиции для конкретного инструмента.
    /// audit C9: per-key SpotPositionTracker — разные символы не затирают аккумулированный avg cost/Qty.
    /// </summary>
    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        var baseAsset = !string.IsNullOrEmpty(instrument.BaseAsset)
            ? instrument.BaseAsset
            : ExtractBaseAsset(symbol);
        var quoteAsset = !string.IsNullOrEmpty(instrument.QuoteAsset)
            ? instrument.QuoteAsset
            : ExtractQuoteAsset(symbol);

        _logger.LogInformation("[Service] [BingX] [Spot] [Position] Подписка на позицию: {Symbol}", symbol);

        // Each subscriber runs this body; trackers are shared per symbol, so a second subscriber
        // reuses the accumulated quantity and entry price instead of reloading history.
        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            // Per-key tracker — разные символы не делят общий tracker (BingX Spot audit C9).
            SpotPositionTracker tracker;
            lock (_subscriberLock)
            {
                tracker = _trackers.GetOrAdd(symbol, s => new SpotPositionTracker(s, baseAsset, quoteAsset, _logger));
                _subscriberCounts[symbol] = _subscriberCounts.TryGetValue(symbol, out var count) ? count + 1 : 1;
            }
            
            // Fills are taken from before the history load and held until the initial position is
            // out, so a fill made in between is not lost; one the history already holds is skipped
            // by its order's filled total.
            var heldReports = new List<IExecutionReport>();
            var holding = true;
            // Подписка на execution reports
            var executionReportSubscription = _userDataStreamService
                .SubscribeExecutionReports()
                .Where(report => 
                    string.Equals(report.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                    report.ExecutionType == ExecutionType.Trade)
                .Subscribe(
                    report =>
                    {
                        lock (heldReports)
                        {
                            if (holding)
                                heldReports.Add(report);
                            // Only the tracker currently registered for the symbol records fills, so a
                            // tracker dropped by a reset cannot claim them in the shared order map.
                            else if (_trackers.TryGetValue(symbol, out var current) && ReferenceEquals(current, tracker))
                                ProcessExecutionReport(tracker, report, observer);
                        }
                    },
                    error =>
                    {
                        _logger.LogError(error, "[Service] [BingX] [Spot] [Position] Ошибка execution reports: {Symbol}", symbol);
                        // A stream error ends this subscriber's sequence; the tracker itself
                        // is kept for other subscribers.
                        observer.OnError(error);
                    });

            try
            {
                // Инициализация из истории (per-key — у каждого символа, который впервые подписан на стрим)
                if (!tracker.IsInitialized)
                {
                    // Only the first subscriber of a symbol (or the first after a reset or after the
                    // last one left) loads history; later ones see the tracker already initialized.
                    await InitializeTrackerFromHistory(tracker, symbol, cancellationToken);
                }
                
                var initialPosition = SpotPosition.FromTracker(tracker, tracker.EntryPrice);
                // The initial snapshot is emitted before held live fills are applied, so a subscriber
                // always gets a position even when no trade arrives.
                observer.OnNext(initialPosition);
                
                _logger.LogInformation("[Service] [BingX] [Spot] [Position] Начальная позиция {Symbol}: Qty={Qty}, Entry={Entry}",
                    symbol, tracker.Quantity, tracker.EntryPrice);

                lock (heldReports)
                {
                    holding = false;
                    if (_trackers.TryGetValue(symbol, out var current) && ReferenceEquals(current, tracker))
                        foreach (var report in heldReports)
                            ProcessExecutionReport(tracker, report, observer);
                    heldReports.Clear();
                }
                
                // The tracker is dropped when its last subscriber leaves, so the next one reloads
                // history and fills made while nobody followed the symbol are not missed.
                return new CompositeDisposable(
                    executionReportSubscription,
                    Disposable.Create(() =>
                    {
                        _logger.LogInformation("[Service] [BingX] [Spot] [Position] Отписка от позиции: {Symbol}", symbol);
                        ReleaseTracker(symbol);
                    })
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [BingX] [Spot] [Position] Ошибка инициализации: {Symbol}", symbol);
                executionReportSubscription.Dispose();
                ReleaseTracker(symbol);
                observer.OnError(ex);
                // After OnError nothing remains to release, so an empty disposable is returned.
                return Disposable.Empty;
            }
        });
    }
    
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

    /// <summary>
    /// Only reacts to resets for BingX; other exchange ids are ignored.
    /// </summary>
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        _logger.LogInformation(
            "[Service] [BingX] [Spot] [Position] Reset трекеров после реконнекта приватного стрима ({Count} шт.)",
            _trackers.Count);

        // Clearing both maps forces the next subscription to rebuild from history, since fills may
        // have been missed while the private stream was down.
        _trackers.Clear();
        _lastAccBaseByOrder.Clear();
        return Task.CompletedTask;
    }
    
    private async Task InitializeTrackerFromHistory(
        SpotPositionTracker tracker,
        string symbol,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("[Service] [BingX] [Spot] [Position] Загрузка истории сделок: {Symbol}", symbol);

            // Forward-пагинация: страницы грузятся, пока не придёт неполная страница;
            // неполная история только логируется предупреждением.
            var history = await ForwardTradeHistoryPaginator.LoadAllAsync(
                async (cursor, ct) =>
                {
                    // A null cursor means the first page, starting from trade id 0.
                    var fromId = cursor != null ? long.Parse(cursor) : 0L;
                    var batch = await _tradeHistoryService.GetTradeHistoryFromId(symbol, fromId, TradeHistoryPageSize);
                    string nextCursor = null;
                    // A full page may have more behind it; the next page starts one past the
                    // highest trade id, e.g. max id 5000 gives cursor "5001".
                    if (batch.Count >= TradeHistoryPageSize)
                        nextCursor = (batch.Max(f => f.TradeId) + 1).ToString();
                    return new ForwardPaginationPage
                    {
                        Fills = batch,
                        NextCursor = nextCursor
                    };
                },
                cancellationToken);

            // A partial load is still applied, so the position may be built from only the first
            // pages.
            if (!history.IsComplete)
            {
                _logger.LogWarning(history.LastError,
                    "[Service] [BingX] [Spot] [Position] История загружена ЧАСТИЧНО: {Symbol}, {Count} fills за {Pages} страниц. Cost basis может быть неточным.",
                    symbol, history.Fills.Count, history.PagesLoaded);
            }

            if (history.Fills.Count > 0)
            {
                // Trades are replayed in time order because average cost depends on the sequence
                // of buys and sells.
                var trades = history.Fills.OrderBy(t => t.Time).ToList();
                tracker.InitializeFromTrades(trades);
                // Each order's filled total in the history is where its live reports start to
                // count, so a report for a fill the history already holds is not applied again.
                foreach (var order in trades.GroupBy(t => t.OrderId))
                    _lastAccBaseByOrder[order.Key] = order.Sum(t => t.Quantity);

                _logger.LogInformation(
                    "[Service] [BingX] [Spot] [Position] История загружена: {Symbol}, {Count} сделок за {Pages} страниц, Qty={Qty}, Entry={Entry}",
                    symbol, trades.Count, history.PagesLoaded, tracker.Quantity, tracker.EntryPrice);
            }
            else
            {
                _logger.LogInformation(
                    "[Service] [BingX] [Spot] [Position] Нет истории сделок: {Symbol}", symbol);
                tracker.Reset();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [Spot] [Position] Ошибка загрузки истории: {Symbol}", symbol);
            // A failed load leaves a reset (flat) tracker rather than failing the subscription;
            // cancellation is rethrown above instead.
            tracker.Reset();
        }
    }
    
    private void ProcessExecutionReport(
        SpotPositionTracker tracker,
        IExecutionReport report,
        IObserver<IPosition> observer)
    {
        try
        {
            var accumulatedBase = report.CumulativeFilledQuantity;
            var lastKnown = _lastAccBaseByOrder.GetValueOrDefault(report.OrderId, 0m);

            // Reports that add no new cumulative quantity for the order are skipped, but the
            // current position is still re-emitted.
            if (accumulatedBase <= lastKnown)
            {
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                return;
            }

            // Recorded before ProcessTrade, so a report that the tracker then rejects is not
            // retried later.
            _lastAccBaseByOrder[report.OrderId] = accumulatedBase;

            var tradeData = new SpotExecutionTrade(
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
            
            // Обработка сделки
            if (!tracker.ProcessTrade(tradeData))
            {
                // When the tracker declines the trade, the unchanged position is still emitted.
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                return;
            }
            
            var position = SpotPosition.FromTracker(tracker, tracker.EntryPrice);
            
            _logger.LogInformation(
                "[Service] [BingX] [Spot] [Position] Сделка: {Symbol} {Side} {Qty}@{Price}, позиция: Qty={PosQty}, Entry={Entry}",
                report.Symbol, report.Side, report.LastExecutedQuantity, report.LastExecutedPrice,
                tracker.Quantity, tracker.EntryPrice);
            
            observer.OnNext(position);
        }
        catch (Exception ex)
        {
            // Errors are only logged so one bad report does not end the subscriber's stream.
            _logger.LogError(ex, 
                "[Service] [BingX] [Spot] [Position] Ошибка обработки execution report: {Symbol}", report.Symbol);
        }
    }
    
    /// <summary>
    /// Falls back to the whole symbol when there is no dash or it is the first character, e.g.
    /// "BTC-USDT" gives "BTC".
    /// </summary>
    private static string ExtractBaseAsset(string symbol)
    {
        var dash = symbol.IndexOf('-');
        return dash > 0 ? symbol[..dash] : symbol;
    }
    
    /// <summary>
    /// Also returns the whole symbol when the dash is missing or last, e.g. "BTC-USDT" gives
    /// "USDT".
    /// </summary>
    private static string ExtractQuoteAsset(string symbol)
    {
        var dash = symbol.IndexOf('-');
        return dash > 0 && dash < symbol.Length - 1 ? symbol[(dash + 1)..] : symbol;
    }

    /// <summary>
    /// Adapts a live execution report to the same trade shape used for history, so the tracker
    /// handles both alike; spot fills carry no realized PnL or position side.
    /// </summary>
    private sealed class SpotExecutionTrade : IUserTrade
    {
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
        public string PositionSide => null;

        public SpotExecutionTrade(
            string symbol,
            long tradeId,
            long orderId,
            OrderSide side,
            decimal price,
            decimal quantity,
            decimal commission,
            string commissionAsset,
            long time,
            bool isMaker)
        {
            Symbol = symbol;
            TradeId = tradeId;
            OrderId = orderId;
            Side = side;
            Price = price;
            Quantity = quantity;
            Commission = commission;
            CommissionAsset = commissionAsset;
            Time = time;
            IsMaker = isMaker;
        }
    }
}
