using System.Collections.Generic;
using TradeSystem.Core.UserData;

namespace TradeSystem.Core.Trading
{
    /// <summary>
    /// Детерминированный калькулятор средней цены позиции с 4 методами расчета
    /// (AverageCostMethod) и реализованной P&amp;L при уменьшении позиции.
    ///
    /// Семантика по методам:
    /// - <see cref="AverageCostMethod.Dynamic"/> — взвешенное среднее; при уменьшении/закрытии
    ///   позиции средняя цена не меняется; при увеличении в том же направлении — пересчитывается
    ///   до нового взвешенного среднего.
    /// - <see cref="AverageCostMethod.Fixed"/> — фиксируется при первой сделке цикла; любые
    ///   последующие входы в том же направлении не меняют среднюю цену; реализованная P&amp;L
    ///   считается относительно фиксированной цены входа.
    /// - <see cref="AverageCostMethod.Fifo"/> — закрытие в порядке поступления сделок; средняя
    ///   цена вычисляется по оставшимся лотам.
    /// - <see cref="AverageCostMethod.Lifo"/> — закрытие в обратном порядке; средняя цена
    ///   также пересчитывается по оставшимся лотам.
    /// </summary>
    public sealed class AverageCostCalculator
    {
        /// <summary>
        /// This tolerance is far tighter than the aggregator's own Epsilon of 0.0001.
        /// </summary>
        private const decimal Epsilon = 0.000000001m;

        /// <summary>
        /// The lots are kept for every method; Quantity always sums them, even under Dynamic and
        /// Fixed.
        /// </summary>
        private readonly List<LotSnapshot> lots = [];

        private OrderSide? currentSide;
        private decimal dynamicAvg;
        private decimal fixedAvg;
        private decimal realizedPnlAccumulator;

        private readonly AverageCostMethod method;

        /// <summary>Создает калькулятор с заданным методом расчета средней цены.</summary>
        public AverageCostCalculator(AverageCostMethod method)
        {
            this.method = method;
        }

        /// <summary>Текущий метод расчета (задается при создании).</summary>
        public AverageCostMethod Method => method;

        /// <summary>Текущая сторона позиции. Null = позиция закрыта.</summary>
        public OrderSide? Side => currentSide;

        /// <summary>True, если позиция открыта (сторона задана и количество ненулевое).</summary>
        public bool HasPosition =>
            currentSide.HasValue && Quantity > Epsilon;

        /// <summary>Текущее количество открытой позиции.</summary>
        public decimal Quantity
        {
            get
            {
                var total = 0m;
                foreach (var lot in lots)
                    total += lot.Quantity;
                return total;
            }
        }

        /// <summary>Текущая средняя цена по выбранному методу.</summary>
        public decimal AvgPrice
        {
            get
            {
                if (currentSide == null)
                    return 0;

                return method switch
                {
                    AverageCostMethod.Dynamic => dynamicAvg,
                    AverageCostMethod.Fixed => fixedAvg,
                    _ => CalculateWeightedFromLots(),
                };
            }
        }

        /// <summary>Накопленная реализованная P&amp;L.</summary>
        public decimal RealizedPnl => realizedPnlAccumulator;

        /// <summary>Применяет последовательность сделок (для бэкфилла).</summary>
        public void ApplyRange(IEnumerable<PositionFill> fills)
        {
            foreach (var fill in fills)
                Apply(fill);
        }

        /// <summary>Применить одну сделку к расчету.</summary>
        public void Apply(PositionFill fill)
        {
            // Zero, negative and dust quantities are ignored entirely.
            if (fill.Quantity <= Epsilon)
                return;

            if (currentSide == null)
            {
                ApplyOpen(fill);
                return;
            }

            if (fill.Side == currentSide.Value)
            {
                ApplyIncrease(fill);
                return;
            }

            var oldQty = Quantity;
            // Fills up to Epsilon larger than the position count as a plain reduction, not a flip.
            if (fill.Quantity <= oldQty + Epsilon)
            {
                ApplyCloseOrPartialReduce(fill.Price, fill.Quantity);
                return;
            }

            // Переворот: первая часть закрывает текущую позицию,
            // остаток открывает новую позицию противоположной стороны.
            ApplyCloseOrPartialReduce(fill.Price, oldQty);

            var remainder = fill.Quantity - oldQty;
            if (remainder > Epsilon)
                ApplyOpen(new PositionFill(fill.Side, fill.Price, remainder, fill.Time));
        }

        /// <summary>Рассчитывает нереализованную P&amp;L относительно текущей цены.</summary>
        public decimal CalculateUnrealized(decimal currentPrice)
        {
            if (!HasPosition)
                return 0;

            var multiplier = currentSide == OrderSide.Buy ? 1 : -1;
            return (currentPrice - AvgPrice) * Quantity * multiplier;
        }

        /// <summary>Сбрасывает состояние калькулятора, включая реализованную P&amp;L.</summary>
        public void Reset()
        {
            lots.Clear();
            currentSide = null;
            dynamicAvg = 0;
            fixedAvg = 0;
            realizedPnlAccumulator = 0;
        }

        private void ApplyOpen(PositionFill fill)
        {
            lots.Clear();
            lots.Add(new LotSnapshot(fill.Price, fill.Quantity, fill.Time));
            currentSide = fill.Side;
            dynamicAvg = fill.Price;
            fixedAvg = fill.Price;
        }

        private void ApplyIncrease(PositionFill fill)
        {
            var oldQty = Quantity;
            var newQty = oldQty + fill.Quantity;

            // Взвешенное среднее пересчитывается всегда; Fixed и FIFO/LIFO его не используют.
            if (newQty > 0)
                dynamicAvg = (dynamicAvg * oldQty + fill.Price * fill.Quantity) / newQty;

            lots.Add(new LotSnapshot(fill.Price, fill.Quantity, fill.Time));
        }

        private void ApplyCloseOrPartialReduce(decimal price, decimal reduceQty)
        {
            var sign = currentSide == OrderSide.Buy ? 1 : -1;
            // FIFO and LIFO realize PnL per lot; Dynamic and Fixed use their single average price.
            var isLotMethod = method == AverageCostMethod.Fifo || method == AverageCostMethod.Lifo;
            var isLifo = method == AverageCostMethod.Lifo;

            var remainingToReduce = reduceQty;
            var realizedInFill = 0m;

            // The loop also stops when the lots run out, so consumed can be less than reduceQty.
            while (remainingToReduce > Epsilon && lots.Count > 0)
            {
                // FIFO consumes the oldest lot at the front of the list; LIFO consumes the newest
                // at the end.
                var index = isLifo ? lots.Count - 1 : 0;
                var lot = lots[index];
                var take = remainingToReduce < lot.Quantity ? remainingToReduce : lot.Quantity;

                if (isLotMethod)
                    realizedInFill += (price - lot.Price) * take * sign;

                lot.Quantity -= take;
                remainingToReduce -= take;

                if (lot.Quantity <= Epsilon)
                    lots.RemoveAt(index);
            }

            var consumed = reduceQty - remainingToReduce;

            if (isLotMethod)
            {
                realizedPnlAccumulator += realizedInFill;
            }
            else
            {
                // Dynamic / Fixed: реализованная P&L = (выход - средняя цена входа) × количество × знак,
                // где цена входа:
                //   - Dynamic: взвешенное среднее, пересчитанное при каждом добавлении
                //   - Fixed: зафиксированная при открытии цикла
                var entryPricePerMethod = method == AverageCostMethod.Fixed ? fixedAvg : dynamicAvg;
                realizedPnlAccumulator += (price - entryPricePerMethod) * consumed * sign;
            }

            // A fully closed position clears its side and averages, but the accumulated realized
            // PnL is kept; only Reset clears it.
            if (Quantity <= Epsilon)
                ResetState();
        }

        private void ResetState()
        {
            lots.Clear();
            currentSide = null;
            dynamicAvg = 0;
            fixedAvg = 0;
        }

        private decimal CalculateWeightedFromLots()
        {
            var weightedSum = 0m;
            var totalQty = 0m;
            foreach (var lot in lots)
            {
                weightedSum += lot.Price * lot.Quantity;
                totalQty += lot.Quantity;
            }

            return totalQty > 0 ? weightedSum / totalQty : 0;
        }

        /// <summary>
        /// A mutable quantity lets partial closes shrink a lot in place.
        /// </summary>
        private sealed class LotSnapshot
        {
            private readonly decimal price;
            private decimal quantity;
            private readonly long time;

            public LotSnapshot(decimal price, decimal quantity, long time)
            {
                this.price = price;
                this.quantity = quantity;
                this.time = time;
            }

            public decimal Price => price;

            public decimal Quantity
            {
                get => quantity;
                set => quantity = value;
            }

            public long Time => time;
        }
    }
}
