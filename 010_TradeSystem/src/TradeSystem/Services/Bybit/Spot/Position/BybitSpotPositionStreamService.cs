/*
 * Keeps one spot position tracker per symbol, built from the full account trade history and then
 * moved by live trade executions from the user data stream. SubscribePosition subscribes to
 * executions first and holds them. It loads the history only when the symbol's tracker is not yet
 * initialized, emits a first snapshot, and then drains the held reports in arrival order. Each
 * report goes through ProcessExecution, which checks the order's cumulative filled quantity
 * against the per-order totals in _filledByOrder. Both dictionaries are shared by every
 * subscription of the service, and ResetForExchangeAsync resets all trackers when the exchange id
 * is bybit.
 */
using System.Reactive;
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

namespace TradeSystem.Services.Bybit.Spot.Position;

/// <summary>
/// Bybit 现货持仓流服务（简化版）。
/// 
/// 设计要点：
/// 1. 只需拉取交易历史
/// 2. 全量加载交易历史（多页自动拉取）
/// 3. 使用 SpotPositionTracker 计算持仓
/// 4. 订阅私有 WS 的 execution 频道实时更新
/// </summary>
public sealed class BybitSpotPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset
{
    /// <summary>
    /// Passed as the third argument of every cursor page request in InitializeFromHistoryAsync.
    /// </summary>
    private const int MaxPages = 100;

    // ==================== 依赖 ====================
    private readonly IUserDataStreamService _userDataStreamService;
    private readonly IUserTradeHistoryService _tradeHistoryService;
    private readonly ILogger<BybitSpotPositionStreamService> _logger;

    // 跨端切换时需要重置所有现货持仓跟踪器。
    private readonly ConcurrentDictionary<string, SpotPositionTracker> _trackers = new();

    // Order updates carry no trade id, so each order's filled total already counted (from history
    // or an earlier report) keeps a report from being applied twice.
    private readonly ConcurrentDictionary<long, decimal> _filledByOrder = new();

    // ==================== 构造函数 ====================

    public BybitSpotPositionStreamService(
        IUserDataStreamService userDataStreamService,
        IUserTradeHistoryService tradeHistoryService,
        ILogger<BybitSpotPositionStreamService> logger)
    {
        // Each dependency is required, so a null argument throws ArgumentNullException at
        // construction instead of failing later inside a subscription.
        _userDataStreamService = userDataStreamService ?? throw new ArgumentNullException(nameof(userDataStreamService));
        _tradeHistoryService = tradeHistoryService ?? throw new ArgumentNullException(nameof(tradeHistoryService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // ==================== ISpotPositionStreamService ====================

    public bool SupportsPositions => true;

    /// <summary>
    /// 不提供全量持仓推送，返回空流。
    /// </summary>
    public IObservable<IPosition> SubscribeAllPositions()
    {
        // Completes at once with no items, so per-symbol positions are only available through
        // SubscribePosition.
        return Observable.Empty<IPosition>();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Trackers are reset in place, so
    /// subscriptions holding them keep the same instances. The logged count is the number of
    /// symbols tracked so far.
    /// </summary>
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // Any exchange id other than bybit, compared ignoring case, leaves every tracker
        // untouched.
        if (!string.Equals(exchangeId, "bybit", StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        int resetCount = 0;
        foreach (var tracker in _trackers.Values)
        {
            tracker.Reset();
            resetCount++;
        }

        _logger.LogInformation("已重置 Bybit 现货持仓跟踪器，数量: {Count}", resetCount);
        return Task.CompletedTask;
    }

    // ==================== 单持仓订阅入口 ====================

    /// <summary>
    /// 订阅指定 instrument 的现货持仓流。
    /// 1. 订阅私有 WS execution 频道，实时更新相关成交记录（初始持仓发射前先暂存）
    /// 2. 拉取历史记录并初始化 tracker
    /// 3. 发射初始持仓，再应用暂存的成交
    /// </summary>
    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        // The symbol string keys the tracker dictionary and also drives the execution filter
        // below, which compares it ignoring case.
        var symbol = instrument.Symbol.Value;
        // 优先从 Instrument 获取 BaseAsset/QuoteAsset
        var baseAsset = !string.IsNullOrEmpty(instrument.BaseAsset) ? instrument.BaseAsset : ExtractBaseAsset(symbol);
        // Asset names from the instrument take priority; the suffix parsing helpers are used only
        // when a name is null or empty.
        var quoteAsset = !string.IsNullOrEmpty(instrument.QuoteAsset) ? instrument.QuoteAsset : ExtractQuoteAsset(symbol);

        _logger.LogInformation("Bybit 现货持仓流订阅开始，Symbol={Symbol}", symbol);

        // Observable.Create runs this body once per subscriber, so each subscriber gets its own
        // held list and execution subscription while sharing the symbol's tracker.
        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            var disposable = new CompositeDisposable();
            try
            {
                // 1. 先订阅成交流，再确保 tracker 初始化完成
                var tracker = _trackers.GetOrAdd(symbol, _ => new SpotPositionTracker(symbol, baseAsset, quoteAsset, _logger));

                // Fills are taken from before the history load and held until the initial snapshot
                // is out, so a fill made in between is not lost; one the history already holds is
                // skipped by its order's filled total.
                var heldReports = new List<IExecutionReport>();
                // Set to false exactly once, under the lock, after the first snapshot; until then
                // incoming reports only go into heldReports.
                var holding = true;
                // 订阅实时 execution 推送
                var subscription = _userDataStreamService.SubscribeExecutionReports()
                    .Where(report =>
                        string.Equals(report.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                        report.ExecutionType == ExecutionType.Trade)
                    .Subscribe(
                        report =>
                        {
                            // The same lock guards the drain below, so a report either lands in
                            // the list before the drain or is processed after it, never both and
                            // never out of order.
                            lock (heldReports)
                            {
                                if (holding)
                                    heldReports.Add(report);
                                else
                                    ProcessExecution(tracker, report, observer);
                            }
                        },
                        error =>
                        {
                            _logger.LogError(error, "Bybit 现货持仓订阅出错，Symbol={Symbol}", symbol);
                            observer.OnError(error);
                        });

                disposable.Add(subscription);

                // A tracker already filled by an earlier subscription for the same symbol is
                // reused without a new history load.
                if (!tracker.IsInitialized)
                    await InitializeFromHistoryAsync(tracker, symbol, cancellationToken);

                // Emitted even when the history load failed, in which case it reflects the reset
                // tracker.
                var position = SpotPosition.FromTracker(tracker, tracker.EntryPrice);
                observer.OnNext(position);

                _logger.LogInformation(
                    "Bybit 现货持仓初始快照已发射, Symbol={Symbol}, Qty={Qty}, Entry={Entry}",
                    symbol,
                    tracker.Quantity,
                    tracker.EntryPrice);

                lock (heldReports)
                {
                    // Cleared inside the lock so no report can be added to the list after it has
                    // been drained.
                    holding = false;
                    foreach (var report in heldReports)
                        ProcessExecution(tracker, report, observer);
                    heldReports.Clear();
                }

                disposable.Add(Disposable.Create(() =>
                    _logger.LogInformation("Bybit 现货持仓订阅已取消，Symbol={Symbol}", symbol)));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Bybit 现货持仓订阅初始化失败，Symbol={Symbol}", symbol);
                observer.OnError(ex);
            }

            // Returned on failure too, so disposing it still ends the execution subscription; the
            // cancel log entry is added only on success.
            return disposable;
        });
    }

    // ==================== 持仓更新处理 ====================

    private void ProcessExecution(
        SpotPositionTracker tracker,
        IExecutionReport report,
        IObserver<IPosition> observer)
    {
        // Errors are logged and swallowed so one bad report does not end the observer's stream.
        try
        {
            // A report whose filled total is already counted for its order only re-emits the
            // current snapshot.
            if (report.CumulativeFilledQuantity <= _filledByOrder.GetValueOrDefault(report.OrderId, 0m))
            {
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                return;
            }
            // For example, if history summed order 42 to 0.3, a report with cumulative 0.3 only
            // re-emits, while one with 0.5 stores 0.5 and applies its last executed quantity. The
            // total is stored before the tracker runs, so a report the tracker rejects still
            // counts as seen.
            _filledByOrder[report.OrderId] = report.CumulativeFilledQuantity;

            // Built from the last executed price and quantity, which is this report's increment
            // rather than the cumulative total. A null commission asset becomes an empty string.
            var trade = new ExecutionTrade(
                report.Symbol, report.TradeId, report.OrderId, report.Side,
                report.LastExecutedPrice, report.LastExecutedQuantity, report.CommissionAmount,
                report.CommissionAsset ?? string.Empty, report.TransactionTime, report.IsMaker);

            bool applied = tracker.ProcessTrade(trade);

            // A trade the tracker does not apply still yields an unchanged snapshot, so the
            // subscriber gets one emission per report.
            if (!applied)
            {
                observer.OnNext(SpotPosition.FromTracker(tracker, tracker.EntryPrice));
                return;
            }

            var position = SpotPosition.FromTracker(tracker, tracker.EntryPrice);
            _logger.LogInformation("Bybit 现货持仓已更新, Symbol={Symbol}, Side={Side}, Qty={LastQty}@{LastPrice}, Total={Qty}@{Entry}",
                report.Symbol, report.Side, report.LastExecutedQuantity, report.LastExecutedPrice,
                tracker.Quantity, tracker.EntryPrice);

            observer.OnNext(position);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bybit 现货成交记录处理失败，Symbol={Symbol}", report.Symbol);
        }
    }

    // ==================== 从交易历史初始化 ====================

    /// <summary>
    /// 从交易历史初始化持仓跟踪器。
    ///
    /// 持续拉取所有页的交易记录，直到 nextCursor 为空。
    /// </summary>
    private async Task InitializeFromHistoryAsync(SpotPositionTracker tracker, string symbol, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Bybit 现货开始从交易历史初始化持仓，Symbol={Symbol}", symbol);

            var fetchFunc = new Func<string?, CancellationToken, Task<ForwardPaginationPage>>(async (cursor, ct) =>
            {
                var (fills, nextCursor) = await _tradeHistoryService.GetTradeHistoryByCursor(symbol, cursor, MaxPages);
                return new ForwardPaginationPage { Fills = fills, NextCursor = nextCursor };
            });

            // The paginator follows next cursors. A failed page gives a partial result whose fills
            // are still used below, with only a warning logged.
            var result = await ForwardTradeHistoryPaginator.LoadAllAsync(fetchFunc, cancellationToken);

            if (!result.IsComplete)
            {
                _logger.LogWarning(result.LastError,
                    "Bybit 现货拉取交易历史未完成，Symbol={Symbol}, 已拉取={Count}, 已完成页={Pages}, 失败 cursor={FailedCursor}",
                    symbol, result.Fills.Count, result.PagesLoaded, result.FailedCursor ?? "<null>");
            }

            if (result.Fills.Count > 0)
            {
                // Sorted by time ascending before the tracker replays them. Per-order sums then
                // seed the dedup map: an order filled in two trades of 0.1 and 0.2 is stored as
                // 0.3.
                var rawList = result.Fills.OrderBy(t => t.Time).ToList();
                tracker.InitializeFromTrades(rawList);
                foreach (var order in rawList.GroupBy(t => t.OrderId))
                    _filledByOrder[order.Key] = order.Sum(t => t.Quantity);

                _logger.LogInformation("Bybit 现货交易历史初始化完成，Symbol={Symbol}, 记录数={Count}, pages={Pages}, 持仓={Qty}@{Entry}",
                    symbol, rawList.Count, result.PagesLoaded, tracker.Quantity, tracker.EntryPrice);
            }
            else
            {
                _logger.LogInformation("Bybit 现货交易历史为空，Symbol={Symbol}", symbol);
                // With no fills the tracker is left uninitialized, so the IsInitialized check in
                // SubscribePosition loads history again on the next subscription for this symbol.
                tracker.Reset(); // 确保未初始化状态
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than swallowed, so it reaches the catch in
            // SubscribePosition and ends the subscriber with an error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, and the subscription still goes on to
            // emit a snapshot of the reset tracker.
            _logger.LogError(ex, "Bybit 现货交易历史拉取失败，Symbol={Symbol}", symbol);
            tracker.Reset(); // 确保未初始化状态
        }
    }

    // ==================== 辅助方法 ====================

    private static string ExtractBaseAsset(string symbol)
    {
        // Bybit 现货常见交易对：BTCUSDT、ETHUSDT、BNBUSDT、USDTUSDC 等
        // 提取基准资产（去掉末尾的计价资产）
        foreach (var q in new[] { "USDT", "USDC", "BUSD", "DAI", "ETH", "BTC" })
        {
            // Known quotes are tried in list order and the first matching suffix wins: BTCUSDT
            // gives BTC and ETHBTC gives ETH.
            if (symbol.EndsWith(q, StringComparison.OrdinalIgnoreCase))
                return symbol[..^q.Length];
        }
        // 未匹配已知计价资产时，去掉末尾4位作为 base
        if (symbol.Length > 4)
            return symbol[..^4];
        // For example, an unmatched eight-letter symbol returns its first four letters, while a
        // symbol of four letters or fewer is returned whole.
        return symbol; // 找不到正确位置则返回完整 symbol 作为 fallback
    }

    private static string ExtractQuoteAsset(string symbol)
    {
        // Bybit 现货交易规则：BTCUSDT → base=BTC, quote=USDT
        foreach (var q in new[] { "USDT", "USDC", "BUSD", "DAI", "ETH", "BTC" })
        {
            // Uses the same suffix list and order as ExtractBaseAsset, so both halves of a matched
            // symbol agree. It returns the list's upper-case spelling even when the symbol is
            // lower case.
            if (symbol.EndsWith(q, StringComparison.OrdinalIgnoreCase))
                return q;
        }
        // 未匹配已知计价资产时，返回最后4位作为 quote
        if (symbol.Length > 4)
            return symbol[^4..];
        // An unmatched symbol longer than four characters yields its last four, mirroring the base
        // fallback; a shorter one returns the whole symbol.
        return symbol; // 找不到正确位置则返回完整 symbol 作为 fallback
    }

    /// <summary>
    /// Adapts a live execution report into the IUserTrade shape the tracker also receives from
    /// history, so both paths feed it the same kind of record. RealizedPnl is always zero and
    /// PositionSide is always null.
    /// </summary>
    private sealed class ExecutionTrade : IUserTrade
    {
        public ExecutionTrade(string symbol, long tradeId, long orderId, OrderSide side,
            decimal price, decimal quantity, decimal commission, string commissionAsset, long time, bool isMaker)
        {
            Symbol          = symbol;
            TradeId         = tradeId;
            OrderId         = orderId;
            Side            = side;
            Price           = price;
            Quantity        = quantity;
            Commission      = commission;
            CommissionAsset = commissionAsset;
            Time            = time;
            IsMaker         = isMaker;
        }

        public string         Symbol          { get; }
        public long           TradeId         { get; }
        public long           OrderId         { get; }
        public OrderSide      Side            { get; }
        public decimal        Price           { get; }
        public decimal        Quantity        { get; }
        public decimal        RealizedPnl     => decimal.Zero;
        public decimal        Commission      { get; }
        public string         CommissionAsset { get; }
        public long           Time            { get; }
        public bool           IsMaker         { get; }
        public string?        PositionSide    => null;
    }
}
