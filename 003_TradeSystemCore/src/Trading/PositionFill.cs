using TradeSystem.Core.UserData;

namespace TradeSystem.Core.Trading
{
    /// <summary>
    /// Сделка, применяемая к расчету <see cref="AverageCostCalculator"/>.
    /// Неизменяемый объект.
    /// </summary>
    public readonly struct PositionFill
    {
        private readonly OrderSide side;
        private readonly decimal price;
        private readonly decimal quantity;
        private readonly long time;

        /// <summary>Создает сделку.</summary>
        public PositionFill(OrderSide side, decimal price, decimal quantity, long time)
        {
            this.side = side;
            this.price = price;
            this.quantity = quantity;
            this.time = time;
        }

        /// <summary>Сторона сделки.</summary>
        public OrderSide Side => side;

        /// <summary>Цена исполнения.</summary>
        public decimal Price => price;

        /// <summary>Количество исполнения.</summary>
        public decimal Quantity => quantity;

        /// <summary>Время сделки.</summary>
        public long Time => time;
    }
}
