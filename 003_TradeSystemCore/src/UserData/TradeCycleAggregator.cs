/*
 * Turns raw fills into position cycles: fills are sorted by time, grouped by symbol, and each
 * group is walked once while a signed running quantity tracks the open position. Same-direction
 * fills collect as entries and opposite fills as exits. A cycle is emitted when the quantity
 * returns to zero, when one fill closes and reverses the position, or at the end of the group. A
 * reversing fill is split into two DerivedUserTrade parts so each cycle gets its share of
 * quantity, commission and PnL. A parallel int array records the cycle index each input fill ended
 * up in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradeSystem.Core.UserData
{
    /// <summary>
    /// Агрегирует список fill'ов (сырые сделки с биржи) в CompletedTrade'ы — одну позицию
    /// каждую. Чистый, без состояния: принимает список IUserTrade и возвращает список циклов.
    /// </summary>
    public static class TradeCycleAggregator
    {
        public static List<CompletedTrade> Aggregate(
            IReadOnlyList<IUserTrade> fills,
            string exchangeId,
            bool trustExchangeRealizedPnl)
        {
            // The mapping is discarded here because its indices refer to cycle positions before
            // the Sort below and would no longer match afterwards.
            var (cycles, _) = AggregateWithMapping(fills, exchangeId, trustExchangeRealizedPnl);
            // Sorted descending by ExitTime. For open cycles ExitTime is the last entry's time, so
            // they sort among closed cycles by their latest fill.
            cycles.Sort((a, b) => b.ExitTime.CompareTo(a.ExitTime));
            return cycles;
        }

        /// <summary>
        /// Вариант агрегации, который также возвращает индекс цикла для каждого входного fill'а
        /// (parallel array к <paramref name="fills"/>; -1 = fill не попал ни в один цикл).
        /// </summary>
        public static (List<CompletedTrade> Cycles, int[] EntryIndexMap) AggregateWithMapping(
            IReadOnlyList<IUserTrade> fills,
            string exchangeId,
            bool trustExchangeRealizedPnl)
        {
            var entryIndexMap = new int[fills.Count];
            // Every input fill starts unassigned at -1; only fills that land in an emitted cycle
            // are overwritten, with that cycle's position in the returned list.
            for (var i = 0; i < entryIndexMap.Length; i++) entryIndexMap[i] = -1;

            var cycles = new List<CompletedTrade>();
            // Original indices are captured before sorting so the map addresses the caller's list.
            // OrderBy is stable, so fills with equal Time keep their input order, and GroupBy
            // keeps that time order inside each symbol group.
            var groups = fills
                .Select((t, originalIndex) => (Trade: t, Index: originalIndex))
                .OrderBy(x => x.Trade.Time)
                .GroupBy(x => x.Trade.Symbol);

            // Groups are processed one after another into the shared cycles list, so the cycles of
            // one symbol are contiguous and appear in the order they were emitted.
            foreach (var group in groups)
                ProcessSymbolGroup(group.Key, group.ToList(), exchangeId, trustExchangeRealizedPnl, cycles, entryIndexMap);

            return (cycles, entryIndexMap);
        }

        private static void ProcessSymbolGroup(
            string symbol,
            List<(IUserTrade Trade, int Index)> fills,
            string exchangeId,
            bool trustExchangeRealizedPnl,
            List<CompletedTrade> allCycles,
            int[] entryIndexMap)
        {
            var currentEntryFills = new List<IUserTrade>();
            var currentEntryIndices = new List<int>();
            var currentExitFills = new List<IUserTrade>();
            var currentExitIndices = new List<int>();
            // Signed position size: positive for long, negative for short. It and the four lists
            // describe the cycle being built, and are cleared together whenever a cycle is
            // emitted.
            var currentQuantity = 0m;

            foreach (var (trade, originalIndex) in fills)
            {
                // Buy adds and Sell subtracts; only Side decides the direction here, and
                // PositionSide is not consulted.
                var signedQty = trade.Side == OrderSide.Buy ? trade.Quantity : -trade.Quantity;

                // Flat means within Epsilon of zero, so a leftover below 0.0001 does not keep a
                // cycle open.
                if (Math.Abs(currentQuantity) < Epsilon)
                {
                    // Позиция пуста: fill с реализованной биржей PnL — закрытие позиции,
                    // вход которой не попал в историю. Оформляем его отдельным циклом.
                    if (trustExchangeRealizedPnl && trade.RealizedPnl != 0m)
                    {
                        // This check runs only while flat; a fill with nonzero exchange PnL
                        // arriving mid-position is handled by its size and side like any other
                        // entry or exit.
                        ProcessCompletedCycle(symbol, trade, originalIndex,
                            exchangeId, trustExchangeRealizedPnl, allCycles, entryIndexMap);
                        continue;
                    }
                    currentEntryFills.Add(trade);
                    currentEntryIndices.Add(originalIndex);
                    currentQuantity = signedQty;
                    continue;
                }

                var currentSign = currentQuantity > 0 ? 1 : -1;
                var tradeSign = signedQty > 0 ? 1 : -1;
                // Only the signs are compared. For example, long +2 and a Buy 1 are the same
                // direction, while long +2 and a Sell 1 are not.
                var isSameDirection = currentSign == tradeSign;

                if (isSameDirection)
                {
                    currentEntryFills.Add(trade);
                    currentEntryIndices.Add(originalIndex);
                    currentQuantity += signedQty;
                    continue;
                }

                var absCurrentQty = Math.Abs(currentQuantity);

                // The comparison is exact, so a closing fill up to the full position size reduces
                // the position without a split. For example, long 2, then Sell 1.5 and Sell 0.5,
                // leaves quantity 0 and emits one cycle with entry 2 and exit 2.
                if (trade.Quantity <= absCurrentQty)
                {
                    currentExitFills.Add(trade);
                    currentExitIndices.Add(originalIndex);
                    currentQuantity += signedQty;

                    // The zero test uses Epsilon, so a remainder such as 0.00005 still closes the
                    // cycle.
                    if (Math.Abs(currentQuantity) < Epsilon)
                    {
                        ProcessCompletedCycle(symbol, currentEntryFills, currentEntryIndices,
                            currentExitFills, currentExitIndices, exchangeId, trustExchangeRealizedPnl, allCycles, entryIndexMap);
                        currentEntryFills.Clear();
                        currentEntryIndices.Clear();
                        currentExitFills.Clear();
                        currentExitIndices.Clear();
                        currentQuantity = 0;
                    }

                    continue;
                }

                // This is an over-close, where the fill is larger than the open position. Example:
                // long 1, then Sell 3 with commission 0.3, gives closeQty 1, remainingQty 2,
                // closeCommission 0.1 and remainingCommission 0.2.
                var closeQty = absCurrentQty;
                var remainingQty = trade.Quantity - absCurrentQty;
                // Commission is split in proportion to quantity; trade.Quantity is nonzero here
                // because it exceeds absCurrentQty.
                var closeCommission = trade.Commission * closeQty / trade.Quantity;
                var remainingCommission = trade.Commission - closeCommission;

                // FLIP (закрытие + переворот одной сделкой): закрывающая часть получает
                // реализованную PnL сделки и пропорциональную долю комиссии.
                var closingTrade = new DerivedUserTrade(trade, closeQty, closeCommission, trade.RealizedPnl);
                currentExitFills.Add(closingTrade);
                // The closing part keeps the original index, so the input fill is mapped to the
                // cycle it closes, not to the one its remainder opens.
                currentExitIndices.Add(originalIndex);
                // The cycle is emitted before the remainder is added, so the reversed position
                // starts a fresh cycle with empty lists.
                ProcessCompletedCycle(symbol, currentEntryFills, currentEntryIndices,
                    currentExitFills, currentExitIndices, exchangeId, trustExchangeRealizedPnl, allCycles, entryIndexMap);
                currentEntryFills.Clear();
                currentEntryIndices.Clear();
                currentExitFills.Clear();
                currentExitIndices.Clear();

                // remainingQty is positive here; a sliver below Epsilon is dropped and the
                // position is treated as flat.
                if (remainingQty < Epsilon)
                {
                    currentQuantity = 0;
                    continue;
                }

                // Остаток открывает новый цикл; его RealizedPnl = 0, чтобы PnL не
                // считалась дважды (она уже учтена в закрывающей части).
                var remainingTrade = new DerivedUserTrade(trade, remainingQty, remainingCommission, decimal.Zero);
                currentEntryFills.Add(remainingTrade);
                currentEntryIndices.Add(-1); // порождена разрезом fill'а — входного индекса нет
                // The remainder takes the fill's sign; in the example above, the position becomes
                // -2, a short.
                currentQuantity = signedQty > 0 ? remainingQty : -remainingQty;
            }

            // At the end of the group, a cycle that has exits but has not returned to zero is
            // emitted as partially closed; its Quantity is only the amount exited.
            if (currentEntryFills.Count > 0 && currentExitFills.Count > 0)
            {
                ProcessCompletedCycle(symbol, currentEntryFills, currentEntryIndices,
                    currentExitFills, currentExitIndices, exchangeId, trustExchangeRealizedPnl, allCycles, entryIndexMap);
            }
            else if (currentExitFills.Count > 0)
            {
                // Только выходы без входов: закрывающий цикл по одним выходам.
                ProcessCompletedCycle(symbol, currentExitFills, currentExitIndices,
                    exchangeId, trustExchangeRealizedPnl, allCycles, entryIndexMap);
            }
            else if (currentEntryFills.Count > 0)
            {
                // Только входы: позиция открыта — цикл с IsOpen=true.
                ProcessOpenCycle(symbol, currentEntryFills, currentEntryIndices,
                    exchangeId, allCycles, entryIndexMap);
            }
        }

        private static void ProcessCompletedCycle(
            string symbol,
            List<IUserTrade> entryFills,
            List<int> entryIndices,
            List<IUserTrade> exitFills,
            List<int> exitIndices,
            string exchangeId,
            bool trustExchangeRealizedPnl,
            List<CompletedTrade> allCycles,
            int[] entryIndexMap)
        {
            if (entryFills.Count == 0 || exitFills.Count == 0)
            {
                return;
            }

            // Direction comes from the first entry's side. All entries share that side because
            // ProcessSymbolGroup adds only same-direction fills as entries.
            var direction = entryFills[0].Side == OrderSide.Buy ? TradingDirection.Long : TradingDirection.Short;
            var directionMultiplier = direction == TradingDirection.Long ? 1 : -1;

            var entryValue = entryFills.Sum(t => t.Price * t.Quantity);
            var entryQty = entryFills.Sum(t => t.Quantity);
            // This is a quantity-weighted average; for example, entries of 1 at 100 and 1 at 110
            // give 210 / 2 = 105. A zero total quantity yields 0 instead of dividing.
            var avgEntryPrice = entryQty > 0 ? entryValue / entryQty : 0;

            var exitValue = exitFills.Sum(t => t.Price * t.Quantity);
            var exitQty = exitFills.Sum(t => t.Quantity);
            var avgExitPrice = exitQty > 0 ? exitValue / exitQty : 0;

            // The closed amount is the smaller side, so a partially closed cycle at the group end
            // reports only what was exited.
            var closedQty = Math.Min(entryQty, exitQty);

            decimal realizedPnl;
            if (trustExchangeRealizedPnl)
            {
                // Exchange PnL is taken from exits only; entry fills, including a flip remainder
                // whose PnL was set to zero, contribute nothing.
                realizedPnl = exitFills.Sum(t => t.RealizedPnl);
            }
            else
            {
                // Computed from the averages: with entry 105 and exits of 2 at 120 on a long, PnL
                // is (120 - 105) * 2 * 1 = 30. For a short, the sign flips.
                realizedPnl = (avgExitPrice - avgEntryPrice) * closedQty * directionMultiplier;
            }

            // Commissions are added as plain numbers across all fills, and the reported asset is
            // the first entry's, whatever asset the other fills used.
            var totalCommission = entryFills.Sum(t => t.Commission) + exitFills.Sum(t => t.Commission);
            var commissionAsset = entryFills[0].CommissionAsset;

            // The count taken before Add equals the new cycle's position in allCycles, which is
            // the value the map stores.
            var cycleIndex = allCycles.Count;
            allCycles.Add(new CompletedTrade
            {
                Symbol = symbol,
                Direction = direction,
                AvgEntryPrice = avgEntryPrice,
                AvgExitPrice = avgExitPrice,
                Quantity = closedQty,
                RealizedPnl = realizedPnl,
                TotalCommission = totalCommission,
                CommissionAsset = commissionAsset,
                EntryTime = entryFills[0].Time,
                ExitTime = exitFills[^1].Time,
                FillCount = entryFills.Count + exitFills.Count,
                ExchangeId = exchangeId,
            });

            // Входные и выходные fill'ы относятся к этому циклу.
            foreach (var i in entryIndices)
                if (i >= 0) entryIndexMap[i] = cycleIndex;
            // Exits are mapped too, so despite its name the map covers every fill of the cycle; -1
            // indices from split remainders are skipped.
            foreach (var i in exitIndices)
                if (i >= 0) entryIndexMap[i] = cycleIndex;
        }

        private static void ProcessCompletedCycle(
            string symbol,
            IUserTrade exitFill,
            int exitIndex,
            string exchangeId,
            bool trustExchangeRealizedPnl,
            List<CompletedTrade> allCycles,
            int[] entryIndexMap)
        {
            // Wraps a single fill that closed a position with no recorded entry into one-element
            // lists.
            ProcessCompletedCycle(symbol, new List<IUserTrade> { exitFill }, new List<int> { exitIndex },
                exchangeId, trustExchangeRealizedPnl, allCycles, entryIndexMap);
        }

        private static void ProcessCompletedCycle(
            string symbol,
            List<IUserTrade> exitFills,
            List<int> exitIndices,
            string exchangeId,
            bool trustExchangeRealizedPnl,
            List<CompletedTrade> allCycles,
            int[] entryIndexMap)
        {
            if (exitFills.Count == 0)
            {
                return;
            }

            // Направление позиции противоположно стороне закрывающих сделок.
            var direction = exitFills[0].Side == OrderSide.Sell ? TradingDirection.Long : TradingDirection.Short;

            var exitValue = exitFills.Sum(t => t.Price * t.Quantity);
            var exitQty = exitFills.Sum(t => t.Quantity);
            var avgExitPrice = exitQty > 0 ? exitValue / exitQty : 0;

            // Without trusted exchange PnL there is no entry price to compute from, so PnL is
            // zero.
            var realizedPnl = trustExchangeRealizedPnl ? exitFills.Sum(t => t.RealizedPnl) : 0m;

            var totalCommission = exitFills.Sum(t => t.Commission);
            var commissionAsset = exitFills[0].CommissionAsset;

            // With no entries known, the entry price and time are copied from the exits, so the
            // cycle shows no price movement; Quantity is the full exit size.
            var cycleIndex = allCycles.Count;
            allCycles.Add(new CompletedTrade
            {
                Symbol = symbol,
                Direction = direction,
                AvgEntryPrice = avgExitPrice,
                AvgExitPrice = avgExitPrice,
                Quantity = exitQty,
                RealizedPnl = realizedPnl,
                TotalCommission = totalCommission,
                CommissionAsset = commissionAsset,
                EntryTime = exitFills[0].Time,
                ExitTime = exitFills[^1].Time,
                FillCount = exitFills.Count,
                ExchangeId = exchangeId,
            });

            foreach (var i in exitIndices)
                if (i >= 0) entryIndexMap[i] = cycleIndex;
        }

        /// <summary>
        /// Emits a still-open position: the exit fields mirror the entry side, PnL is zero and
        /// IsOpen is set.
        /// </summary>
        private static void ProcessOpenCycle(
            string symbol,
            List<IUserTrade> entryFills,
            List<int> entryIndices,
            string exchangeId,
            List<CompletedTrade> allCycles,
            int[] entryIndexMap)
        {
            if (entryFills.Count == 0)
            {
                return;
            }

            var direction = entryFills[0].Side == OrderSide.Buy ? TradingDirection.Long : TradingDirection.Short;

            var entryValue = entryFills.Sum(t => t.Price * t.Quantity);
            var entryQty = entryFills.Sum(t => t.Quantity);
            var avgEntryPrice = entryQty > 0 ? entryValue / entryQty : 0;

            var totalCommission = entryFills.Sum(t => t.Commission);
            var commissionAsset = entryFills[0].CommissionAsset;

            var cycleIndex = allCycles.Count;
            allCycles.Add(new CompletedTrade
            {
                Symbol = symbol,
                Direction = direction,
                AvgEntryPrice = avgEntryPrice,
                AvgExitPrice = avgEntryPrice,
                Quantity = entryQty,
                RealizedPnl = decimal.Zero,
                TotalCommission = totalCommission,
                CommissionAsset = commissionAsset,
                EntryTime = entryFills[0].Time,
                ExitTime = entryFills[^1].Time,
                FillCount = entryFills.Count,
                ExchangeId = exchangeId,
                IsOpen = true,
            });

            foreach (var i in entryIndices)
                if (i >= 0) entryIndexMap[i] = cycleIndex;
        }

        // Порог, ниже которого остаток позиции считается нулевым.
        private const decimal Epsilon = 0.0001m;

        /// <summary>
        /// Represents one part of a split fill. Quantity, commission and realized PnL are replaced,
        /// while every other member, including TradeId and Time, is read from the source, so both
        /// parts of a split share them.
        /// </summary>
        private sealed class DerivedUserTrade : IUserTrade
        {
            private readonly IUserTrade source;
            private readonly decimal quantityOverride;
            private readonly decimal commissionOverride;
            private readonly decimal realizedPnlOverride;

            public DerivedUserTrade(IUserTrade source, decimal quantity, decimal commission, decimal realizedPnl)
            {
                this.source = source;
                quantityOverride = quantity;
                commissionOverride = commission;
                realizedPnlOverride = realizedPnl;
            }

            public string Symbol => source.Symbol;
            public long TradeId => source.TradeId;
            public long OrderId => source.OrderId;
            public OrderSide Side => source.Side;
            public decimal Price => source.Price;
            public decimal Quantity => quantityOverride;
            public decimal RealizedPnl => realizedPnlOverride;
            public decimal Commission => commissionOverride;
            public string CommissionAsset => source.CommissionAsset;
            public long Time => source.Time;
            public bool IsMaker => source.IsMaker;
            public string PositionSide => source.PositionSide;
        }
    }
}
