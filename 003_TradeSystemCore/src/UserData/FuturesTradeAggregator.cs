/*
 * Turns a flat list of fills into round-trip trade records by walking each symbol in time order
 * with a signed net position (long positive, short negative). ProcessSymbolGroup buffers fills
 * that open or add to a position separately from fills that reduce it, along with their input
 * indices. It calls an Emit method whenever the position returns to zero, flips through zero, or
 * is left over at the end. Each Emit method averages prices, sums commissions, picks a realized
 * PnL, appends one CompletedTrade, and writes that record's list position into the shared mapping
 * array. A fill that crosses zero is split into a closing part and an opening part through
 * SyntheticUserTrade.
 */
using System.Linq;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.UserData;

/// <summary>
/// 期货成交记录 → 完整交易记录组装器（处理加仓/减仓/反转）
/// 
/// 输入：userTrades 成交记录列表（无订单关联，无平仓配对）
/// 输出：完整的 <see cref="CompletedTrade"/> 列表，一个仓位循环 = 一条记录
/// 
/// 核心算法：滚动净头寸法
///   - 逐笔跟踪净头寸 currentNetPosition（正=多，负=空）
///   - 净头寸从 0 变非 0 → 记录入场价
///   - 净头寸从非 0 穿越 0 或到达 0 → 一次仓位循环完成 → 聚合为 CompletedTrade
///   - RealizedPnl 优先使用交易所提供的值
///   - Commission 按 per-fill 累加（按关联数量比例拆分）
///   - Commission 资产保持原始成交的 fee 资产（如 USDT）
/// </summary>
public static class FuturesTradeAggregator
{
    /// <summary>
    /// 将按时间排序的成交列表聚合为完整交易记录
    /// </summary>
    /// <param name="fills">按时间排序的成交记录（必须已排序）</param>
    /// <param name="exchangeId">交易所标识</param>
    /// <param name="trustExchangeRealizedPnl">
    /// 是否信任交易所提供的 realizedPnl 值。
    /// 币安期货恒为 true（自带字段）。
    /// 现货市场传 false，完全自行计算。
    /// </param>
    /// <returns>组装后的完整交易记录列表，按 ExitTime 降序排列</returns>
    public static List<CompletedTrade> Aggregate(
        IReadOnlyList<IUserTrade> fills,
        string exchangeId,
        bool trustExchangeRealizedPnl)
    {
        // The mapping is discarded here because sorting by descending exit time moves records, and
        // the mapping's output indices refer to emission order.
        var (trades, _) = AggregateWithMapping(fills, exchangeId, trustExchangeRealizedPnl);
        trades.Sort((a, b) => b.ExitTime.CompareTo(a.ExitTime));
        return trades;
    }

    /// <summary>
    /// 将按时间排序的成交列表聚合为完整交易记录，同时返回每笔输入成交 → 输出交易的映射
    /// </summary>
    /// <param name="fills">按时间排序的成交记录（必须已排序）</param>
    /// <param name="exchangeId">交易所标识</param>
    /// <param name="trustExchangeRealizedPnl">是否信任交易所提供的 realizedPnl 值</param>
    /// <returns>
    /// 元组：
    /// - trades: 组装后的交易记录列表
    /// - mapping[i]: 输入 fills 中第 i 笔成交的输出交易索引。-1 表示该成交未归入任何输出交易
    /// </returns>
    public static (List<CompletedTrade> trades, int[] mapping) AggregateWithMapping(
        IReadOnlyList<IUserTrade> fills,
        string exchangeId,
        bool trustExchangeRealizedPnl)
    {
        var mapping = new int[fills.Count];
        // Entries stay -1 only for fills that no Emit method claims.
        for (int i = 0; i < mapping.Length; i++) mapping[i] = -1;

        var completedTrades = new List<CompletedTrade>();

        // Each fill keeps its input index, so mapping entries refer to the caller's positions
        // after reordering. OrderBy is stable, so fills with equal times keep their input order,
        // and GroupBy preserves that order inside each symbol group.
        var fillGroups = fills
            .Select((f, i) => (fill: f, index: i))
            .OrderBy(x => x.fill.Time)
            .GroupBy(x => x.fill.Symbol);

        foreach (var group in fillGroups)
        {
            // Every symbol appends to the same completedTrades list and mapping, so output indices
            // run continuously across symbols.
            ProcessSymbolGroup(group.Key, group.ToList(), exchangeId, trustExchangeRealizedPnl,
                completedTrades, mapping);
        }

        return (completedTrades, mapping);
    }

    // ================================================================
    // 核心算法：滚动净头寸法 + 方向感知拆分
    // ================================================================

    /// <summary>
    /// 处理单品种的所有成交记录：滚动净头寸 + 反转拆分
    /// </summary>
    private static void ProcessSymbolGroup(
        string symbol,
        List<(IUserTrade fill, int index)> fills,
        string exchangeId,
        bool trustExchangeRealizedPnl,
        List<CompletedTrade> completedTrades,
        int[] mapping)
    {
        // currentLegFills holds fills that opened or enlarged the position, and filledByNext holds
        // fills that reduced it. The two index lists run in parallel with them.
        var currentLegFills = new List<IUserTrade>();
        var currentLegIndices = new List<int>();
        var filledByNext = new List<IUserTrade>();
        var filledByNextIndices = new List<int>();
        decimal netPosition = 0;

        foreach (var (fill, originalIndex) in fills)
        {
            decimal signedQty = fill.Side == OrderSide.Buy ? fill.Quantity : -fill.Quantity;

            // The position is flat, so this fill either starts a new leg or is handled alone.
            if (netPosition == 0)
            {
                // When exchange PnL is trusted, a fill arriving while flat with non-zero PnL is
                // taken to close a position opened before the list began. It becomes a single-fill
                // record, and netPosition stays 0.
                if (trustExchangeRealizedPnl && fill.RealizedPnl != 0)
                {
                    EmitTrade(symbol, fill, originalIndex, exchangeId, trustExchangeRealizedPnl,
                        completedTrades, mapping);
                }
                else
                {
                    currentLegFills.Add(fill);
                    currentLegIndices.Add(originalIndex);
                    netPosition = signedQty;
                }
                continue;
            }

            int existingSign = netPosition > 0 ? 1 : -1;
            int newSign = signedQty > 0 ? 1 : -1;

            // A fill in the same direction enlarges the current leg.
            if (existingSign == newSign)
            {
                currentLegFills.Add(fill);
                currentLegIndices.Add(originalIndex);
                netPosition += signedQty;
                continue;
            }

            decimal closeQty = Math.Abs(netPosition);

            // A fill that reduces without flipping is buffered. The record is emitted only when
            // the net reaches exactly 0; otherwise the fill waits for further reductions.
            if (fill.Quantity <= closeQty)
            {
                filledByNext.Add(fill);
                filledByNextIndices.Add(originalIndex);
                netPosition += signedQty;

                if (netPosition == 0)
                {
                    EmitTradeWithPreTrim(symbol, currentLegFills, currentLegIndices,
                        filledByNext, filledByNextIndices, exchangeId,
                        trustExchangeRealizedPnl, completedTrades, mapping);
                    currentLegFills.Clear();
                    currentLegIndices.Clear();
                    filledByNext.Clear();
                    filledByNextIndices.Clear();
                }
            }
            else
            {
                // A flip is split in two. For example, with net +2 and a sell of 5 carrying
                // commission 1, the closing part gets quantity 2 with commission 1×2/5 = 0.4 and
                // the whole fill's RealizedPnl. The new short leg gets quantity 3, commission 0.6
                // and zero PnL.
                decimal closeQtyPortion = closeQty;
                decimal overshootQty = fill.Quantity - closeQty;
                decimal overshootCommission = fill.Commission * closeQtyPortion / fill.Quantity;
                decimal closeCommission = fill.Commission - overshootCommission;

                var closePortion = new SyntheticUserTrade(fill, closeQtyPortion, overshootCommission, fill.RealizedPnl);
                var newLegFill = new SyntheticUserTrade(fill, overshootQty, closeCommission, 0);

                filledByNext.Add(closePortion);
                filledByNextIndices.Add(originalIndex);

                EmitTradeWithPreTrim(symbol, currentLegFills, currentLegIndices,
                    filledByNext, filledByNextIndices, exchangeId,
                    trustExchangeRealizedPnl, completedTrades, mapping);
                currentLegFills.Clear();
                currentLegIndices.Clear();
                filledByNext.Clear();
                filledByNextIndices.Clear();

                currentLegFills.Add(newLegFill);
                // Index -1 leaves the original fill mapped to the trade it closed, rather than to
                // the new leg.
                currentLegIndices.Add(-1);
                // With the example above, existingSign 1 and overshoot 3 give a new net of -3.
                netPosition = -existingSign * overshootQty;
            }
        }

        // Fills left at the end are emitted as follows. A partially reduced leg is emitted with
        // the matched quantity, lone reducing fills are emitted as a leg, and a still-open leg is
        // emitted with zero PnL.
        if (currentLegFills.Count > 0 && filledByNext.Count > 0)
        {
            EmitTradeWithPreTrim(symbol, currentLegFills, currentLegIndices,
                filledByNext, filledByNextIndices, exchangeId,
                trustExchangeRealizedPnl, completedTrades, mapping);
        }
        else if (filledByNext.Count > 0)
        {
            EmitLegTrade(symbol, filledByNext, filledByNextIndices, exchangeId,
                trustExchangeRealizedPnl, completedTrades, mapping);
        }
        else if (currentLegFills.Count > 0)
        {
            EmitOpenLegTrade(symbol, currentLegFills, currentLegIndices, exchangeId,
                completedTrades, mapping);
        }
    }

    // ================================================================
    // EmitTradeWithPreTrim
    // ================================================================

    private static void EmitTradeWithPreTrim(
        string symbol,
        List<IUserTrade> currentLegFills,
        List<int> currentLegIndices,
        List<IUserTrade> filledByNext,
        List<int> filledByNextIndices,
        string exchangeId,
        bool trustExchangeRealizedPnl,
        List<CompletedTrade> completedTrades,
        int[] mapping)
    {
        // Both sides are required; the callers above only invoke this with both lists non-empty.
        if (currentLegFills.Count == 0 || filledByNext.Count == 0) return;

        // Direction follows the first opening fill: buys open a long and sells open a short.
        string direction = currentLegFills[0].Side == OrderSide.Buy
            ? TradingDirection.Long
            : TradingDirection.Short;
        int dirSign = direction == TradingDirection.Long ? 1 : -1;

        decimal entryNotional = currentLegFills.Sum(f => f.Price * f.Quantity);
        decimal entryQuantity = currentLegFills.Sum(f => f.Quantity);
        // Both averages are quantity-weighted and fall back to 0 when the quantity sum is 0.
        decimal avgEntryPrice = entryQuantity > 0 ? entryNotional / entryQuantity : 0;

        decimal exitNotional = filledByNext.Sum(f => f.Price * f.Quantity);
        decimal exitQuantity = filledByNext.Sum(f => f.Quantity);
        decimal avgExitPrice = exitQuantity > 0 ? exitNotional / exitQuantity : 0;

        // This is below the entry quantity only for a leg still partly open at the end, such as
        // entry 5 and exit 3 giving 3.
        decimal matchedQty = Math.Min(entryQuantity, exitQuantity);

        decimal realizedPnl;
        if (trustExchangeRealizedPnl)
        {
            // Trusted PnL comes only from the reducing fills, and a flip's closing part carries
            // the whole fill's value.
            realizedPnl = filledByNext.Sum(f => f.RealizedPnl);
        }
        else
        {
            // Computed PnL: buys of 1@100 and 1@110 average 105, and a sell of 2@120 gives
            // (120-105)×2×1 = 30. For a short, the sign flips.
            realizedPnl = (avgExitPrice - avgEntryPrice) * matchedQty * dirSign;
        }

        // Commission covers both opening and reducing fills, so a split fill contributes both of
        // its parts across the two records.
        decimal totalCommission = currentLegFills.Sum(f => f.Commission) +
                                  filledByNext.Sum(f => f.Commission);
        // The asset label is taken from the first opening fill.
        string commissionAsset = currentLegFills[0].CommissionAsset;

        // The new record's index is the list count before Add, and this is the value written into
        // mapping.
        int outputIndex = completedTrades.Count;

        completedTrades.Add(new CompletedTrade
        {
            Symbol = symbol,
            Direction = direction,
            AvgEntryPrice = avgEntryPrice,
            AvgExitPrice = avgExitPrice,
            Quantity = matchedQty,
            RealizedPnl = realizedPnl,
            TotalCommission = totalCommission,
            CommissionAsset = commissionAsset,
            EntryTime = currentLegFills[0].Time,
            ExitTime = filledByNext[filledByNext.Count - 1].Time,
            FillCount = currentLegFills.Count + filledByNext.Count,
            ExchangeId = exchangeId
        });

        foreach (int idx in currentLegIndices)
            if (idx >= 0) mapping[idx] = outputIndex;

        foreach (int idx in filledByNextIndices)
            if (idx >= 0) mapping[idx] = outputIndex;
    }

    // ================================================================
    // EmitTrade — 处理独立的成交（或 RealizedPnl 快速路径）
    // ================================================================

    private static void EmitTrade(
        string symbol,
        IUserTrade fill,
        int originalIndex,
        string exchangeId,
        bool trustExchangeRealizedPnl,
        List<CompletedTrade> completedTrades,
        int[] mapping)
    {
        var legFills = new List<IUserTrade> { fill };
        var legIndices = new List<int> { originalIndex };

        EmitLegTrade(symbol, legFills, legIndices, exchangeId,
            trustExchangeRealizedPnl, completedTrades, mapping);
    }

    // ================================================================
    // EmitLegTrade — 输出一条已完成段的成交记录
    // ================================================================

    private static void EmitLegTrade(
        string symbol,
        List<IUserTrade> legFills,
        List<int> legIndices,
        string exchangeId,
        bool trustExchangeRealizedPnl,
        List<CompletedTrade> completedTrades,
        int[] mapping)
    {
        if (legFills.Count == 0) return;

        // These fills are reducing ones, so a sell is reported as closing a long and a buy as
        // closing a short.
        string direction = legFills[0].Side == OrderSide.Sell
            ? TradingDirection.Long
            : TradingDirection.Short;

        decimal notional = legFills.Sum(f => f.Price * f.Quantity);
        decimal quantity = legFills.Sum(f => f.Quantity);
        // There is no separate entry side here, so one average price fills both the entry and exit
        // fields.
        decimal avgPrice = quantity > 0 ? notional / quantity : 0;

        // Without trusted exchange values, this path has no entry price to compare against, so PnL
        // is 0.
        decimal realizedPnl = trustExchangeRealizedPnl
            ? legFills.Sum(f => f.RealizedPnl)
            : 0;

        decimal totalCommission = legFills.Sum(f => f.Commission);
        string commissionAsset = legFills[0].CommissionAsset;

        int outputIndex = completedTrades.Count;

        completedTrades.Add(new CompletedTrade
        {
            Symbol = symbol,
            Direction = direction,
            AvgEntryPrice = avgPrice,
            AvgExitPrice = avgPrice,
            Quantity = quantity,
            RealizedPnl = realizedPnl,
            TotalCommission = totalCommission,
            CommissionAsset = commissionAsset,
            EntryTime = legFills[0].Time,
            ExitTime = legFills[legFills.Count - 1].Time,
            FillCount = legFills.Count,
            ExchangeId = exchangeId
        });

        foreach (int idx in legIndices)
            if (idx >= 0) mapping[idx] = outputIndex;
    }

    // ================================================================
    // EmitOpenLegTrade — 输出一条尚未平仓段的成交记录（不计已实现盈亏）
    // ================================================================

    private static void EmitOpenLegTrade(
        string symbol,
        List<IUserTrade> legFills,
        List<int> legIndices,
        string exchangeId,
        List<CompletedTrade> completedTrades,
        int[] mapping)
    {
        if (legFills.Count == 0) return;

        // Unlike EmitLegTrade, these are opening fills, so a buy means a long.
        string direction = legFills[0].Side == OrderSide.Buy
            ? TradingDirection.Long
            : TradingDirection.Short;

        decimal notional = legFills.Sum(f => f.Price * f.Quantity);
        decimal quantity = legFills.Sum(f => f.Quantity);
        decimal avgPrice = quantity > 0 ? notional / quantity : 0;

        decimal totalCommission = legFills.Sum(f => f.Commission);
        string commissionAsset = legFills[0].CommissionAsset;

        int outputIndex = completedTrades.Count;

        // The position is unclosed, so PnL is 0 and the entry and exit prices are both the opening
        // average.
        completedTrades.Add(new CompletedTrade
        {
            Symbol = symbol,
            Direction = direction,
            AvgEntryPrice = avgPrice,
            AvgExitPrice = avgPrice,
            Quantity = quantity,
            RealizedPnl = 0,
            TotalCommission = totalCommission,
            CommissionAsset = commissionAsset,
            EntryTime = legFills[0].Time,
            ExitTime = legFills[legFills.Count - 1].Time,
            FillCount = legFills.Count,
            ExchangeId = exchangeId
        });

        foreach (int idx in legIndices)
            if (idx >= 0) mapping[idx] = outputIndex;
    }

    // ================================================================
    // SyntheticUserTrade — 派生的部分成交记录（用于反转拆分）
    // ================================================================

    private sealed class SyntheticUserTrade : IUserTrade
    {
        /// <summary>
        /// Only quantity, commission and realized PnL are replaced; symbol, IDs, side, price, time
        /// and the other fields are read through from the original fill.
        /// </summary>
        private readonly IUserTrade _original;
        private readonly decimal _quantity;
        private readonly decimal _commission;
        private readonly decimal _realizedPnl;
        public SyntheticUserTrade(IUserTrade original, decimal quantity, decimal commission, decimal realizedPnl)
        {
            _original = original;
            _quantity = quantity;
            _commission = commission;
            _realizedPnl = realizedPnl;
        }
        public string Symbol => _original.Symbol;
        public long TradeId => _original.TradeId;
        public long OrderId => _original.OrderId;
        public OrderSide Side => _original.Side;
        public decimal Price => _original.Price;
        public decimal Quantity => _quantity;
        public decimal RealizedPnl => _realizedPnl;
        public decimal Commission => _commission;
        public string CommissionAsset => _original.CommissionAsset;
        public long Time => _original.Time;
        public bool IsMaker => _original.IsMaker;
        public string PositionSide => _original.PositionSide;
    }
}
