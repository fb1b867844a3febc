namespace TradeSystem.UseCases.Rendering
{
    using System;
    using System.Collections.Generic;

    using TradeSystem.Core.Market;

    /// <summary>
    /// Сводка чувствительного объёма для отображения.
    /// </summary>
    /// <param name="Id">Идентификатор события (id последней сделки в серии).</param>
    /// <param name="Price">Цена последней сделки серии.</param>
    /// <param name="Quantity">Суммарный объём серии.</param>
    /// <param name="Side">Сторона агрессора.</param>
    /// <param name="Time">Время последней сделки серии.</param>
    /// <param name="Levels">Количество уникальных цен в серии.</param>
    /// <param name="Ticks">Дистанция в тиках между наихудшей и лучшей ценой серии.</param>
    /// <param name="PriceImpactPercent">Относительное смещение best->worst в процентах.</param>
    /// <param name="FillCount">Количество сделок-слагаемых серии.</param>
    public readonly record struct AggressiveEvent(
        long Id,
        decimal Price,
        decimal Quantity,
        TradeSide Side,
        DateTimeOffset Time,
        int Levels,
        int Ticks,
        decimal PriceImpactPercent,
        int FillCount);

    /// <summary>
    /// Аккумулятор серий сделок для чувствительного объёма.
    /// </summary>
    public sealed class SweepAggregator
    {
        private readonly List<decimal> priceLevels = new List<decimal>(32);
        private decimal tickSize;
        private int sensitivityMs;
        private Trade lastTrade;
        private decimal totalQuantity;
        private decimal minPrice;
        private decimal maxPrice;
        private decimal firstPrice;
        private int fillCount;
        private DateTime lastUpdateUtc;

        /// <summary>
        /// Создаёт агрегатор сделок.
        /// </summary>
        /// <param name="sensitivityMs">Допуск серии.</param>
        /// <param name="tickSize">Размер тика.</param>
        public SweepAggregator(int sensitivityMs, decimal tickSize)
        {
            this.sensitivityMs = Math.Max(0, sensitivityMs);
            this.tickSize = tickSize > decimal.Zero ? tickSize : decimal.Zero;
        }

        /// <summary>
        /// Есть ли несброшенная серия.
        /// </summary>
        public bool HasPending
            => fillCount > 0;

        /// <summary>
        /// Обновляет чувствительность.
        /// </summary>
        /// <param name="sensitivityMs">Новый допуск.</param>
        public void SetSensitivity(int sensitivityMs)
        {
            this.sensitivityMs = Math.Max(0, sensitivityMs);
        }

        /// <summary>
        /// Обновляет размер тика.
        /// </summary>
        /// <param name="tickSize">Новый тик.</param>
        public void SetTickSize(decimal tickSize)
        {
            this.tickSize = tickSize > decimal.Zero ? tickSize : decimal.Zero;
        }

        /// <summary>
        /// Добавляет сделку.
        /// </summary>
        /// <param name="trade">Сделка для добавления.</param>
        /// <returns>Готовое событие, если ранее накопленная серия была завершена; иначе null.</returns>
        public AggressiveEvent? Add(Trade trade)
        {
            // With zero sensitivity every trade becomes its own event at once, with FillCount 1,
            // Ticks 0 and impact 0.
            if (sensitivityMs <= 0)
            {
                this.StartSeries(trade);
                var single = this.BuildEvent();
                this.ResetSeries();

                return single;
            }

            // The first trade only opens a series; its event is returned later by the next Add,
            // TryFlushIdle or Flush.
            if (fillCount == 0)
            {
                this.StartSeries(trade);

                return null;
            }

            if (this.ContinuesSeries(trade))
            {
                this.AppendToSeries(trade);

                return null;
            }

            // A trade that breaks the series closes the previous one and starts a new series, so
            // it is always kept rather than lost.
            var completed = this.BuildEvent();
            this.StartSeries(trade);

            return completed;
        }

        /// <summary>
        /// Закрывает и возвращает просроченную по простою серию.
        /// </summary>
        /// <param name="nowUtc">UTC-«сейчас».</param>
        /// <param name="idleMs">Допустимый простой в миллисекундах.</param>
        /// <returns>Готовое событие или null, если простой ещё не превысил лимита.</returns>
        public AggressiveEvent? TryFlushIdle(DateTime nowUtc, int idleMs)
        {
            if (fillCount == 0)
                return null;

            // Idle time is measured from the wall clock at the last append, not from trade
            // timestamps; for example a last append at 10:00:00.000 with idleMs 500 flushes at
            // 10:00:00.500 or later.
            if ((nowUtc - lastUpdateUtc).TotalMilliseconds < idleMs)
                return null;

            var evt = this.BuildEvent();
            this.ResetSeries();

            return evt;
        }

        /// <summary>
        /// Закрывает активную серию без ожидания следующей сделки.
        /// </summary>
        /// <returns>Готовое событие или null, если серии нет.</returns>
        public AggressiveEvent? Flush()
        {
            if (fillCount == 0)
                return null;

            var evt = this.BuildEvent();
            this.ResetSeries();

            return evt;
        }

        /// <summary>
        /// Сбрасывает текущий кандидат.
        /// </summary>
        public void Clear()
        {
            this.ResetSeries();
        }

        private bool ContinuesSeries(Trade trade)
        {
            var previous = lastTrade;
            if (trade.Side != previous.Side)
                return false;

            // The gap is taken as an absolute value, so a trade that arrives out of order but
            // within the window still extends the series.
            if (Math.Abs((trade.TradeTime - previous.TradeTime).TotalMilliseconds) > sensitivityMs)
                return false;

            // A buy continues the series only at a strictly higher price and a sell only at a
            // strictly lower one; a repeat print at the same price ends the series.
            if (trade.Side == TradeSide.Buy)
                return trade.Price.Value > previous.Price.Value;

            return trade.Price.Value < previous.Price.Value;
        }

        private void StartSeries(Trade trade)
        {
            priceLevels.Clear();
            priceLevels.Add(trade.Price.Value);
            lastTrade = trade;
            totalQuantity = trade.Quantity.Value;
            firstPrice = trade.Price.Value;
            minPrice = trade.Price.Value;
            maxPrice = trade.Price.Value;
            fillCount = 1;
            // Wall-clock time, used only for the idle flush.
            lastUpdateUtc = DateTime.UtcNow;
        }

        private void AppendToSeries(Trade trade)
        {
            var price = trade.Price.Value;
            if (!priceLevels.Contains(price))
                priceLevels.Add(price);

            totalQuantity += trade.Quantity.Value;
            if (price < minPrice)
                minPrice = price;

            if (price > maxPrice)
                maxPrice = price;

            lastTrade = trade;
            fillCount++;
            lastUpdateUtc = DateTime.UtcNow;
        }

        private AggressiveEvent BuildEvent()
        {
            var trade = lastTrade;
            var ticks = 0;
            // Ticks stay 0 when the tick size is unset. Example: max 100.5, min 100.0, tick 0.1
            // gives 5.
            if (tickSize > decimal.Zero)
                ticks = (int)Math.Round((maxPrice - minPrice) / tickSize);

            var impactPercent = default(decimal);
            // Impact is the range relative to the first price. Example: range 0.5 and first price
            // 100 gives 0.5 percent.
            if (firstPrice > decimal.Zero)
                impactPercent = (maxPrice - minPrice) / firstPrice * 100m;

            return new AggressiveEvent(
                trade.AggregateTradeId,
                trade.Price.Value,
                totalQuantity,
                trade.Side,
                trade.TradeTime,
                priceLevels.Count,
                ticks,
                impactPercent,
                fillCount);
        }

        private void ResetSeries()
        {
            priceLevels.Clear();
            // ContinuesSeries reads lastTrade without a null check; this is fine only because Add
            // checks fillCount first.
            lastTrade = null;
            totalQuantity = default(decimal);
            minPrice = default(decimal);
            maxPrice = default(decimal);
            firstPrice = default(decimal);
            fillCount = 0;
        }
    }
}
