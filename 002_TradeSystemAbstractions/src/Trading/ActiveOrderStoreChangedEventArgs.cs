using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Trading
{
    /// <summary>
    /// Полезная нагрузка события изменения активной заявки:
    /// изменённая активная заявка и тип изменения.
    /// </summary>
    public sealed class ActiveOrderStoreChangedEventArgs
    {
        /// <summary>Тип изменения.</summary>
        public ActiveOrderChangeType ChangeType { get; }

        /// <summary>Изменённая активная заявка.</summary>
        public ActiveOrder Order { get; }

        /// <summary>Символ заявки — шорткат на <see cref="ActiveOrder.Symbol"/>.</summary>
        public string Symbol => Order.Symbol;

        /// <inheritdoc cref="ActiveOrderStoreChangedEventArgs"/>
        public ActiveOrderStoreChangedEventArgs(ActiveOrderChangeType changeType, ActiveOrder order)
        {
            // Symbol is read through Order on every access, so a null order would only fail when
            // Symbol is read.
            ChangeType = changeType;
            Order = order;
        }
    }
}
