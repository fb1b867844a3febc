/*
 * Keeps one spot position per symbol. On the first subscription for a symbol it lazily creates a
 * tracker and seeds it from fill history, which is loaded page by page through a cursor. Live
 * fills from the execution-report stream are queued until that seeding finishes, then applied in
 * arrival order. Each subscriber receives a snapshot once initialisation is done, and another
 * after every live fill applied later. A reset for the KuCoin exchange drops all per-symbol state,
 * so the next subscription rebuilds it from history.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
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
using TradeSystem.Services.KuCoin.Classic.Spot.UserData;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Classic.Spot.Position;

/// <summary>
/// Позиция (чистый спот) KuCoin. Двойной подход:
/// 1) <see cref="IUserDataStreamService.SubscribeExecutionReports"/> — push-уведомления
///    о филлах (realtime-поток приватного WebSocket);
/// 2) текущее состояние при инициализации — история сделок через переиспользуемый
///    <see cref="KuCoinClassicSpotUserTradeHistoryService"/> — постранично по курсору
///    в пределах окна истории.
/// Баланс (Qty) присутствует у обоих подходов; цена входа (EntryPrice) покрывает
/// историю fills, но позиция, открытая до окна истории, в нём
/// не учитывается. Реализует <see cref="IActiveConnectionAwareReset"/>: сброс
/// вызывается перед переподключением пула и очищает трекеры — каждая последующая
/// подписка переинициализирует позицию из истории fills.
/// </summary>
public sealed class KuCoinClassicSpotPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset
{
    // Глубина истории fills при инициализации позиции: число окон постраничной
    // загрузки и ограничение страниц в каждом окне.
    private const int HistoryWindows = 1;
    private const int PageSize = 100;
    /// <summary>
    /// With one window, the history load makes at most 10 page requests of 100 trades each, so at
    /// most 1000 trades before de-duplication.
    /// </summary>
    private const int MaxPagesPerWindow = 10;

    private readonly IUserDataStreamService _userDataStreamService;
    private readonly KuCoinClassicSpotUserTradeHistoryService _tradeHistoryService;
    private readonly ILogger<KuCoinClassicSpotPositionStreamService> _logger;
    /// <summary>
    /// Lazy makes CreateState, and with it the history load, run only once per symbol, even when
    /// two GetOrAdd calls race and one created wrapper is discarded.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<SymbolState>> _states = new();

    public bool SupportsPositions => true;

    /// <summary>Спот — чистое индексирование: глобальный поток позиций пуст.</summary>
    public IObservable<IPosition> SubscribeAllPositions()
        => Observable.Empty<IPosition>();

    public KuCoinClassicSpotPositionStreamService(
        IUserDataStreamService userDataStreamService,
        KuCoinClassicSpotUserTradeHistoryService tradeHistoryService,
        ILogger<KuCoinClassicSpotPositionStreamService> logger)
    {
        _userDataStreamService = userDataStreamService ?? throw new ArgumentNullException(nameof(userDataStreamService));
        _tradeHistoryService = tradeHistoryService ?? throw new ArgumentNullException(nameof(tradeHistoryService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public IObservable<IPosition?> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;

        // базовый/котируемый актив из символа (для символа с дефисом base/quote
        // могут отличаться от текущих полей инструмента)
        if (!KuCoinSymbols.TrySplitSpot(symbol, out var baseAsset, out var quoteAsset))
        {
            // If the symbol cannot be split, the instrument's own asset fields are used.
            baseAsset = instrument.BaseAsset;
            quoteAsset = instrument.QuoteAsset;
        }

        _logger.LogInformation("[Service] [KuCoin] [Spot] [Position] Подписка на позицию: {Symbol}", symbol);

        // In this async overload of Observable.Create, the token is cancelled and the returned
        // disposable is disposed when the subscriber unsubscribes.
        return Observable.Create<IPosition?>(async (observer, cancellationToken) =>
        {
            var subscription = new CompositeDisposable();

            try
            {
                // Reading Value runs CreateState on first use, which starts the history load. A
                // later subscriber to the same symbol shares this state and its tracker.
                var state = _states.GetOrAdd(symbol, _ => new Lazy<SymbolState>(() => CreateState(symbol, baseAsset, quoteAsset))).Value;

                // 1) push-поток → инкрементальное обновление трекера
                var streamSubscription = _userDataStreamService.SubscribeExecutionReports()
                    .Where(r => string.Equals(r.Symbol, symbol, StringComparison.Ordinal)
                                && r.IsStandaloneFill
                                && r.ExecutionType == ExecutionType.Trade
                                && r.TradeId > 0)
                    .Subscribe(
                        report => OnFill(state, report, observer),
                        error =>
                        {
                            _logger.LogError(error, "[Service] [KuCoin] [Spot] [Position] Ошибка execution reports: {Symbol}", symbol);
                            observer.OnError(error);
                        });

                // The live stream is subscribed before Init is awaited, so fills that arrive
                // during the history load are queued in Pending rather than missed.
                subscription.Add(streamSubscription);

                // 2) текущее положение — из истории + применёнными пока инициализировались филлами
                await state.Init.WaitAsync(cancellationToken);
                // If Init had already finished for an earlier subscriber, this snapshot is sent at
                // once; otherwise it already includes the queued fills drained by InitializeAsync.
                observer.OnNext(SpotPosition.FromTracker(state.Tracker, state.Tracker.EntryPrice));
                _logger.LogInformation("[Service] [KuCoin] [Spot] [Position] Начальная позиция {Symbol}: Qty={Qty}, Entry={Entry}",
                    symbol, state.Tracker.Quantity, state.Tracker.EntryPrice);

                subscription.Add(Disposable.Create(() =>
                    _logger.LogInformation("[Service] [KuCoin] [Spot] [Position] Отписка от позиции: {Symbol}", symbol)));
            }
            catch (OperationCanceledException)
            {
                // отписались во время инициализации
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Service] [KuCoin] [Spot] [Position] Ошибка инициализации: {Symbol}", symbol);
                // The error goes to the observer, but the stream subscription already added stays
                // in the returned disposable.
                observer.OnError(ex);
            }

            // The composite is returned on every path, so the stream subscription is disposed on
            // unsubscribe even after a cancel or an error.
            return subscription;
        });
    }

    /// <inheritdoc />
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // Any other exchange id is a no-op.
        if (!string.Equals(exchangeId, "KuCoin", StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        _logger.LogInformation(
            "[Service] [KuCoin] [Spot] [Position] Reset трекеров ({Count} шт.) — следующая подписка переинициализирует из истории",
            _states.Count);
        // Subscriptions already running keep the SymbolState captured in their closures and go on
        // updating it; only new subscribers get a fresh state and a new history load.
        _states.Clear();
        return Task.CompletedTask;
    }

    private SymbolState CreateState(string symbol, string baseAsset, string quoteAsset)
    {
        var state = new SymbolState(new SpotPositionTracker(symbol, baseAsset, quoteAsset, _logger));
        // Init is assigned after construction, and until then it holds the completed default task.
        state.Init = InitializeAsync(state, symbol);
        return state;
    }

    private async Task InitializeAsync(SymbolState state, string symbol)
    {
        // Because of the yield, InitializeAsync returns its task before any network call, so the
        // Lazy factory does not block on the history request.
        await Task.Yield(); // выйти из создающего вызова до сетевой инициализации
        var history = await LoadHistoryAsync(symbol);
        // The tracker is seeded outside the lock; meanwhile OnFill still sees InitDone false and
        // only enqueues.
        state.Tracker.InitializeFromTrades(history);

        lock (state.Sync)
        {
            // Setting the flag and draining the queue under the same lock as OnFill means every
            // live fill is either drained here or applied directly by OnFill, never both and never
            // neither.
            state.InitDone = true;
            while (state.Pending.TryDequeue(out var report))
                ApplyFill(state.Tracker, report);
        }

        _logger.LogInformation("[Service] [KuCoin] [Spot] [Position] Инициализация {Symbol}: {Count} сделок истории, Qty={Qty}, Entry={Entry}",
            symbol, history.Count, state.Tracker.Quantity, state.Tracker.EntryPrice);
    }

    /// <summary>История сделок символа: окна fills, загружаемые постранично, с дедупом
    /// по TradeId. Сбой отдельной страницы — частично набранная история (сбор окна
    /// прерывается на первой же неудаче, чтобы глубина была непрерывной).</summary>
    private async Task<List<IUserTrade>> LoadHistoryAsync(string symbol)
    {
        // Keyed by TradeId, a trade seen on more than one page is kept once, and the last copy
        // read wins.
        var byTradeId = new Dictionary<long, IUserTrade>();
        try
        {
            // The outer catch covers failures outside the page call itself; in both cases the
            // trades collected so far are returned, possibly an empty list.
            for (int window = 0; window < HistoryWindows; window++)
            {
                string? cursor = null;
                for (int page = 1; page <= MaxPagesPerWindow; page++)
                {
                    IReadOnlyList<IUserTrade> trades;
                    string? next;
                    try
                    {
                        (trades, next) = await _tradeHistoryService.GetTradeHistoryByCursor(symbol, cursor, PageSize);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[Service] [KuCoin] [Spot] [Position] Страница истории не загружена: {Symbol}, окно {Window}, стр. {Page}", symbol, window, page);
                        // A failed page ends the whole window, so the loaded history stays a
                        // continuous run from the newest page rather than having gaps.
                        break;
                    }

                    foreach (var trade in trades)
                        byTradeId[trade.TradeId] = trade;

                    // A null cursor means there are no further pages.
                    if (next == null) break; // окно исчерпано — глубже не идём
                    cursor = next;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [Spot] [Position] Ошибка загрузки истории: {Symbol}", symbol);
        }

        // Ordering by Time and then TradeId gives the tracker a fixed replay order even when
        // several fills share a timestamp.
        return Sorted(byTradeId);
    }

    private void OnFill(SymbolState state, IExecutionReport report, System.IObserver<IPosition?> observer)
    {
        try
        {
            lock (state.Sync)
            {
                // Before initialisation, fills are only queued and no snapshot is sent for them;
                // the snapshot after Init covers them.
                if (!state.InitDone)
                {
                    state.Pending.Enqueue(report);
                    return;
                }
                ApplyFill(state.Tracker, report);
            }
            // The snapshot is built outside the lock.
            observer.OnNext(SpotPosition.FromTracker(state.Tracker, state.Tracker.EntryPrice));
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so one bad report does not end the stream for the
            // subscriber.
            _logger.LogError(ex, "[Service] [KuCoin] [Spot] [Position] Ошибка обработки филла: {Symbol}", report.Symbol);
        }
    }

    private void ApplyFill(SpotPositionTracker tracker, IExecutionReport report)
    {
        var trade = new FillTrade(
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

        // The fill is logged only when ProcessTrade returns true.
        if (tracker.ProcessTrade(trade))
        {
            _logger.LogInformation("[Service] [KuCoin] [Spot] [Position] Сделка: {Symbol} {Side} {Qty}@{Price}, позиция: Qty={PosQty}, Entry={Entry}",
                report.Symbol, report.Side, report.LastExecutedQuantity, report.LastExecutedPrice,
                tracker.Quantity, tracker.EntryPrice);
        }
    }

    private static List<IUserTrade> Sorted(Dictionary<long, IUserTrade> byTradeId)
        => byTradeId.Values.OrderBy(t => t.Time).ThenBy(t => t.TradeId).ToList();

    private sealed class SymbolState
    {
        public Task Init { get; set; } = Task.CompletedTask;
        public object Sync { get; } = new();
        /// <summary>
        /// Holds fills that arrive before InitDone; they are drained once, inside the lock, when
        /// initialisation ends.
        /// </summary>
        public ConcurrentQueue<IExecutionReport> Pending { get; } = new();

        public SymbolState(SpotPositionTracker tracker) => Tracker = tracker;

        public SpotPositionTracker Tracker { get; }
        /// <summary>
        /// InitDone is read and written only under Sync.
        /// </summary>
        public bool InitDone { get; set; }
    }

    /// <summary>Филл из execution report в форме IUserTrade для трекера (трекер
    /// использует Symbol/Side/Qty/Price/Commission/Time/IsMaker/TradeId).</summary>
    private sealed class FillTrade : IUserTrade
    {
        public FillTrade(string symbol, long tradeId, long orderId, OrderSide side,
            decimal price, decimal quantity, decimal commission, string commissionAsset,
            long time, bool isMaker)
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

        public string Symbol { get; }
        public long TradeId { get; }
        public long OrderId { get; }
        public OrderSide Side { get; }
        public decimal Price { get; }
        public decimal Quantity { get; }
        /// <summary>
        /// Fills built from live reports always carry zero realised PnL and no position side.
        /// </summary>
        public decimal RealizedPnl => 0m;
        public decimal Commission { get; }
        public string? CommissionAsset { get; }
        public long Time { get; }
        public bool IsMaker { get; }
        public string? PositionSide => null;
    }
}
