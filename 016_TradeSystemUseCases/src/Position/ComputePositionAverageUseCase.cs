using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Position;

/// <summary>
/// 持仓均价推算用例。
///
/// 数据流：
/// 1. 调用方解析出 (exchange, marketType, symbol, baseAsset)；
/// 2. 本用例通过注入的 <see cref="IUserTradeHistoryServiceFactory"/> 定位 supplier；
/// 3. 反复调 supplier 拿成交历史（按时窗向前分页）直到累计净仓位 ≈ 当前持仓（相对 1e-6 容差）或达到分页上限；
/// 4. 用 <see cref="AverageCostCalculator"/> 按时间顺序重放每笔成交，输出均价/已实现盈亏。
///
/// 为什么不在 Core 直接拉 REST：
/// - 各交易所的成交历史签名 / 字段格式都不同，按 <see cref="IUserTradeHistoryService"/> 抽象分发更可读可测。
///
/// 设计要点：
/// - 只关心当前 (exchange+marketType) 的成交流（service.MarketType / ExchangeId 过滤，
///   防止误把一个交易所的成交匹配到另一个交易所）；
/// - 终止条件用「计算器数量与 abs(positionQty) 之差 ≤
///   max(1e-8, abs(positionQty) * 1e-6)」（相对 1e-6 容差），绕开浮点累计误差；
/// - <c>contractSize</c> 由调用方传入，只交给 <see cref="PositionFillMapper.FromUserTrade"/>，
///   不直接传给 <see cref="AverageCostCalculator"/>；
/// - 完全只读，不触发订单/策略。
/// </summary>
public sealed class ComputePositionAverageUseCase
{
    private const int PageSize = 1000;
    private const int MaxPagesPerExchange = 20;

    private readonly IUserTradeHistoryServiceFactory _historyFactory;
    private readonly ILogger<ComputePositionAverageUseCase> _logger;

    public ComputePositionAverageUseCase(
        IUserTradeHistoryServiceFactory historyFactory,
        ILogger<ComputePositionAverageUseCase> logger)
    {
        _historyFactory = historyFactory;
        _logger = logger;
    }

    /// <summary>
    /// 反推当前 (exchange+market+symbol) 持仓的成本均价。
    /// </summary>
    /// <param name="exchangeId">交易所 ID（"binance"、"okx"、…）。</param>
    /// <param name="marketType">现货 / 永续等。</param>
    /// <param name="symbol">交易所原生符号（"BTCUSDT"、"BTC-USDT-SWAP"、…）。</param>
    /// <param name="baseAsset">基础币（"BTC"），传给成交映射器。</param>
    /// <param name="method">均价算法。</param>
    /// <param name="positionQty">当前持仓数量，取绝对值作为目标。</param>
    /// <param name="contractSize">合约面值乘子，只传给 <see cref="PositionFillMapper.FromUserTrade"/>。</param>
    public async Task<PositionAverageResult?> Compute(
        string exchangeId,
        MarketType marketType,
        string symbol,
        string baseAsset,
        AverageCostMethod method,
        decimal positionQty,
        decimal contractSize = 1m,
        CancellationToken ct = default)
    {
        var service = FindService(exchangeId, marketType);
        if (service is null)
        {
            _logger.LogDebug(
                "[持仓均价] historyService 未注册：exchange={E} market={M}，跳过反推",
                exchangeId, marketType);
            return null;
        }

        // The target is the absolute value, so a short position is matched by its size, not its
        // sign.
        var target = Math.Abs(positionQty);
        // 浮点误差容界：max(1e-8, target * 1e-6) —— 绕开浮点累计误差导致的「永远差 1e-10」死锁。
        var tolerance = Math.Max(0.00000001m, target * 0.000001m);

        var trades = new List<IUserTrade>();
        var seenIds = new HashSet<long>();
        long? endTimeMs = null;
        var calc = new AverageCostCalculator(method);
        var matched = false;
        var pagesFetched = 0;

        // At most 20 pages of 1000 fills are read; if the target is not reached by then, the last
        // replay is still returned with matched false.
        for (var page = 0; page < MaxPagesPerExchange; page++)
        {
            var rows = await service.GetTradeHistory(symbol, startTime: null, endTime: endTimeMs, limit: PageSize);
            // Cancellation is checked only after each request returns, since the token is not
            // passed to the service.
            ct.ThrowIfCancellationRequested();
            pagesFetched++;
            if (rows.Count == 0) break;

            var added = 0;
            var minTime = long.MaxValue;
            foreach (var row in rows)
            {
                // A positive TradeId already seen is skipped, so overlapping pages do not
                // double-count a fill; a TradeId of zero or less has no usable identity and is
                // always kept.
                if (row.TradeId > 0 && !seenIds.Add(row.TradeId)) continue;
                trades.Add(row);
                added++;
                if (row.Time < minTime) minTime = row.Time;
            }

            // A page made only of already-seen fills means the history has stopped moving back, so
            // paging further would repeat the same request.
            if (added == 0) break;

            // The calculator is rebuilt from the full sorted list each page, because older fills
            // arrive later and must be replayed before newer ones; applying only the new page
            // would break time order.
            calc = new AverageCostCalculator(method);
            foreach (var t in trades.OrderBy(x => x.Time))
            {
                // contractSize 只交给 mapper；计算器只接收映射后的成交，不再乘 contractSize。
                var fill = PositionFillMapper.FromUserTrade(t, baseAsset, contractSize);
                calc.Apply(fill);
            }

            // Example: target 2.5 gives tolerance max(1e-8, 2.5e-6) = 2.5e-6, so a rebuilt
            // quantity of 2.4999990 counts as matched.
            if (Math.Abs(calc.Quantity - target) <= tolerance)
            {
                matched = true;
                break;
            }

            // After a full page the next page ends at the oldest fill's millisecond, so fills sharing
            // it but left off this page are fetched; seen ones are skipped by TradeId.
            endTimeMs = rows.Count >= PageSize ? minTime : minTime - 1;
        }

        _logger.LogInformation(
            "[持仓均价] 反推完成 exchange={E} market={M} symbol={S} method={Method} avgPrice={P} realizedPnl={R} signedNet={Net} target={Target} tradeCount={N} pages={Pages} matched={Matched} reason={Reason}",
            exchangeId, marketType, symbol, method,
            calc.AvgPrice, calc.RealizedPnl, calc.Quantity, target,
            trades.Count, pagesFetched, matched, matched ? "" : "拉取上限/未命中");

        return new PositionAverageResult(method, calc.AvgPrice, calc.RealizedPnl, calc.Quantity, matched);
    }

    /// <summary>
    /// Returns the first service whose market type matches and whose exchange ID matches ignoring
    /// case.
    /// </summary>
    private IUserTradeHistoryService? FindService(string exchangeId, MarketType marketType)
    {
        foreach (var svc in _historyFactory.GetAvailableServices())
        {
            if (svc.MarketType == marketType &&
                string.Equals(svc.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase))
            {
                return svc;
            }
        }
        return null;
    }
}
