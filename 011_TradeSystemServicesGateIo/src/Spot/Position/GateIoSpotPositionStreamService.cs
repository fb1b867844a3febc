/*
 * Serves Gate.io spot positions, tracking each symbol with a SpotPositionTracker seeded from up to
 * 90 days of trade history and then updated by live fills from the user-data stream. Each symbol
 * gets one SymbolState, created lazily on the first subscription and shared by later subscribers
 * until a reset clears the cache. A subscriber subscribes to fills first, then waits for history
 * initialisation; fills arriving before it completes are queued and replayed under the lock that
 * marks initialisation done. The subscriber then gets an initial snapshot and a new snapshot after
 * each applied fill.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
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
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Spot.UserData;

namespace TradeSystem.Services.GateIo.Spot.Position;

/// <summary>
/// Сервис потоков позиций для Gate.io Spot (для спота позиция = баланс базового актива).
/// Строит <see cref="SpotPositionTracker"/> из истории сделок и дополняет его живыми филлами.
/// </summary>
public sealed class GateIoSpotPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset
{
    /// <summary>Размер окна истории для инициализации позиции: 30 суток.</summary>
    private static readonly TimeSpan WindowLength = TimeSpan.FromDays(30);

    /// <summary>Количество окон истории, загружаемых при инициализации позиции: 3 окна по 30 суток.</summary>
    private const int HistoryWindows = 3;
    /// <summary>
    /// Each history request asks for up to 1,000 trades; a shorter page ends that window.
    /// </summary>
    private const int PageSize = 1000;
    /// <summary>
    /// Caps one window at 20 pages, so at most 20,000 trades per 30-day window and 60,000 over all
    /// three.
    /// </summary>
    private const int MaxPagesPerWindow = 20;

    private readonly IUserDataStreamService _userDataStreamService;
    private readonly GateIoSpotUserTradeHistoryService _tradeHistoryService;
    private readonly ILogger<GateIoSpotPositionStreamService> _logger;
    /// <summary>
    /// Keyed by symbol; if GetOrAdd races and builds two Lazy wrappers, only the stored one is ever
    /// evaluated, so history loads once per symbol.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<SymbolState>> _states = new();

    public bool SupportsPositions { get; } = true;

    /// <summary>Общий поток всех изменений позиций: для спота позиция — баланс, потоков нет.</summary>
    public IObservable<IPosition> SubscribeAllPositions()
        => System.Reactive.Linq.Observable.Empty<IPosition>();

    public GateIoSpotPositionStreamService(
        IUserDataStreamService userDataStreamService,
        GateIoSpotUserTradeHistoryService tradeHistoryService,
        ILogger<GateIoSpotPositionStreamService> logger)
    {
        _userDataStreamService = userDataStreamService ?? throw new ArgumentNullException(nameof(userDataStreamService));
        _tradeHistoryService = tradeHistoryService ?? throw new ArgumentNullException(nameof(tradeHistoryService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        if (!GateIoSymbols.TrySplit(symbol, out var baseAsset, out var quoteAsset))
        {
            baseAsset = instrument.BaseAsset;
            quoteAsset = instrument.QuoteAsset;
        }

        // Non-empty assets on the instrument always win; the symbol split only fills in an empty
        // one, and if the split fails the instrument's values stay as they are.
        if (!string.IsNullOrEmpty(instrument.BaseAsset)) baseAsset = instrument.BaseAsset;
        if (!string.IsNullOrEmpty(instrument.QuoteAsset)) quoteAsset = instrument.QuoteAsset;

        _logger.LogInformation("[Service] [GateIo] [Spot] [Position] Подписка на позицию: {Symbol}", symbol);

        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            var disposables = new System.Reactive.Disposables.CompositeDisposable();

            try
            {
                // Lazy.Value runs CreateState, which starts the history load and returns without
                // waiting for it.
                var state = _states.GetOrAdd(symbol, _ => new Lazy<SymbolState>(
                    () => CreateState(symbol, baseAsset, quoteAsset),
                    LazyThreadSafetyMode.ExecutionAndPublication)).Value;

                // The fill subscription is made before awaiting Init so that fills arriving during
                // the history load are queued, not missed; only standalone trade executions with a
                // positive TradeId for this exact symbol pass.
                var fillSub = _userDataStreamService.SubscribeExecutionReports()
                    .Where(r => string.Equals(r.Symbol, symbol, StringComparison.Ordinal)
                                && r.IsStandaloneFill
                                && r.ExecutionType == ExecutionType.Trade
                                && r.TradeId > 0)
                    .Subscribe(
                        report => OnFill(state, report, observer),
                        error =>
                        {
                            _logger.LogError(error, "[Service] [GateIo] [Spot] [Position] Ошибка execution reports: {Symbol}", symbol);
                            observer.OnError(error);
                        });

                disposables.Add(fillSub);

                // If initialisation faulted, its exception is rethrown here and reaches the
                // general catch; the faulted Init stays cached for the symbol until a reset.
                await state.Init.WaitAsync(cancellationToken);

                // This first snapshot already includes any fills that were queued and replayed
                // during initialisation.
                observer.OnNext(SpotPosition.FromTracker(state.Tracker, state.Tracker.EntryPrice));
                _logger.LogInformation(
                    "[Service] [GateIo] [Spot] [Position] Начальная позиция {Symbol}: Qty={Qty}, Entry={Entry}",
                    symbol, state.Tracker.Quantity, state.Tracker.EntryPrice);

                disposables.Add(System.Reactive.Disposables.Disposable.Create(() =>
                    _logger.LogInformation("[Service] [GateIo] [Spot] [Position] Отписка от позиции: {Symbol}", symbol)));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [GateIo] [Spot] [Position] Ошибка инициализации: {Symbol}", symbol);
                observer.OnError(ex);
            }

            // Returned on every path, including cancellation and failure, so disposing the
            // subscription always detaches the fill subscription; the unsubscribe log entry is
            // added only after a successful start.
            return disposables;
        });
    }

    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        if (!string.Equals(exchangeId, "GateIo", StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        _logger.LogInformation(
            "[Service] [GateIo] [Spot] [Position] Reset трекеров ({Count} шт.) — следующая подписка переинициализирует из истории",
            _states.Count);
        // Running subscriptions keep the SymbolState they captured and keep applying fills to it;
        // only later subscriptions build a fresh tracker and reload history.
        _states.Clear();
        return Task.CompletedTask;
    }

    private SymbolState CreateState(string symbol, string baseAsset, string quoteAsset)
    {
        var state = new SymbolState(new SpotPositionTracker(symbol, baseAsset, quoteAsset, _logger));
        // Init is set before Lazy.Value returns the state, so no subscriber ever waits on the
        // default completed task of a state that is still loading.
        state.Init = InitializeAsync(state, symbol);
        return state;
    }

    private async Task InitializeAsync(SymbolState state, string symbol)
    {
        // Дать подписчику оформить подписку на филлы до загрузки истории: филлы, пришедшие
        // во время загрузки, накапливаются в pending-очереди, дубли отсекает трекер.
        await Task.Yield();

        var trades = await LoadHistoryAsync(symbol).ConfigureAwait(false);
        state.Tracker.InitializeFromTrades(trades);

        // Setting InitDone and draining Pending under the lock OnFill takes means each fill is
        // either queued before the drain or applied directly after it; replayed fills emit
        // nothing, as the initial snapshot covers them.
        lock (state.Sync)
        {
            state.InitDone = true;
            while (state.Pending.TryDequeue(out var report))
                ApplyFill(state.Tracker, report);
        }

        _logger.LogInformation(
            "[Service] [GateIo] [Spot] [Position] Инициализация {Symbol}: {Count} сделок истории, Qty={Qty}, Entry={Entry}",
            symbol, trades.Count, state.Tracker.Quantity, state.Tracker.EntryPrice);
    }

    /// <summary>
    /// Загрузка истории сделок по всем окнам постранично; сделки дедуплицируются по TradeId
    /// и упорядочиваются по времени и TradeId.
    /// </summary>
    private async Task<List<IUserTrade>> LoadHistoryAsync(string symbol)
    {
        var byTradeId = new Dictionary<long, IUserTrade>();

        try
        {
            // Windows step back from one fixed now: with 30 days = 2,592,000,000 ms, window 0
            // spans the last 30 days, window 1 the 30 days before, and window 2 ends 60 days back,
            // 90 days in all.
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var windowMs = (long)WindowLength.TotalMilliseconds;

            for (var window = 0; window < HistoryWindows; window++)
            {
                var toMs = nowMs - window * windowMs;
                var fromMs = toMs - windowMs;

                for (var page = 1; page <= MaxPagesPerWindow; page++)
                {
                    IReadOnlyList<IUserTrade> trades;
                    try
                    {
                        // No cancellation token is passed, so a subscriber that cancels stops only
                        // its own wait on Init, not this per-symbol load.
                        trades = await _tradeHistoryService.GetTradesAsync(
                            symbol, fromMs, toMs, page, PageSize, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "[Service] [GateIo] [Spot] [Position] Страница истории не загружена: {Symbol}, окно {Window}, стр. {Page}",
                            symbol, window, page);
                        // A failed page abandons only the rest of this window; the next window is
                        // still loaded and trades already collected are kept.
                        break;
                    }

                    foreach (var trade in trades)
                        byTradeId[trade.TradeId] = trade;

                    if (trades.Count < PageSize)
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Spot] [Position] Ошибка загрузки истории: {Symbol}", symbol);
        }

        // Whatever was collected, even after an error, is returned oldest first, with TradeId
        // breaking ties between trades of the same time.
        return byTradeId.Values
            .OrderBy(t => t.Time)
            .ThenBy(t => t.TradeId)
            .ToList();
    }

    private void OnFill(SymbolState state, IExecutionReport report, IObserver<IPosition> observer)
    {
        try
        {
            // InitDone is read under the same lock InitializeAsync sets it under, so a fill cannot
            // slip in between the check and the drain.
            lock (state.Sync)
            {
                if (!state.InitDone)
                {
                    state.Pending.Enqueue(report);
                    return;
                }

                ApplyFill(state.Tracker, report);
            }

            // The snapshot is emitted outside the lock; errors from applying or emitting are
            // logged and not passed to the observer, so one bad report does not end the sequence.
            observer.OnNext(SpotPosition.FromTracker(state.Tracker, state.Tracker.EntryPrice));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Spot] [Position] Ошибка обработки филла: {Symbol}", report.Symbol);
        }
    }

    private void ApplyFill(SpotPositionTracker tracker, IExecutionReport report)
    {
        // Adapts the execution report to IUserTrade for the tracker, using the last-executed price
        // and quantity and replacing a null commission asset with an empty string.
        var fill = new FillTrade(
            symbol: report.Symbol,
            tradeId: report.TradeId,
            orderId: report.OrderId,
            side: report.Side,
            price: report.LastExecutedPrice,
            quantity: report.LastExecutedQuantity,
            commission: report.CommissionAmount,
            commissionAsset: report.CommissionAsset ?? string.Empty,
            time: report.TransactionTime,
            isMaker: report.IsMaker);

        if (tracker.ProcessTrade(fill))
        {
            _logger.LogInformation(
                "[Service] [GateIo] [Spot] [Position] Сделка: {Symbol} {Side} {Qty}@{Price}, позиция: Qty={PosQty}, Entry={Entry}",
                report.Symbol, report.Side, report.LastExecutedQuantity, report.LastExecutedPrice,
                tracker.Quantity, tracker.EntryPrice);
        }
    }

    /// <summary>
    /// Shared per-symbol state: Init is the history-loading task, and Sync guards InitDone together
    /// with the draining of Pending.
    /// </summary>
    private sealed class SymbolState
    {
        public Task Init { get; set; } = Task.CompletedTask;
        public object Sync { get; } = new();
        public ConcurrentQueue<IExecutionReport> Pending { get; } = new();

        public SymbolState(SpotPositionTracker tracker) => Tracker = tracker;

        public SpotPositionTracker Tracker { get; }
        public bool InitDone { get; set; }
    }

    private sealed class FillTrade : IUserTrade
    {
        public string Symbol { get; }
        public long TradeId { get; }
        public long OrderId { get; }
        public OrderSide Side { get; }
        public decimal Price { get; }
        public decimal Quantity { get; }
        /// <summary>
        /// Live fills carry no realized PnL or position side here: these are fixed at 0 and null.
        /// </summary>
        public decimal RealizedPnl => 0m;
        public decimal Commission { get; }
        public string CommissionAsset { get; }
        public long Time { get; }
        public bool IsMaker { get; }
        public string? PositionSide => null;

        public FillTrade(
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
