using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Trading
{
    /// <summary>
    /// Пара «намерение + фактический результат отправки» для передачи в UI.
    /// </summary>
    public readonly struct OrderExecutionResultWithIntent
    {
        /// <summary>Намерение, под которым отправлялась заявка.</summary>
        public OrderIntent Intent { get; }

        /// <summary>Результат отправки.</summary>
        public OrderExecutionResult Result { get; }

        /// <summary>Конструктор.</summary>
        public OrderExecutionResultWithIntent(OrderIntent intent, OrderExecutionResult result)
        {
            // Both values are stored as given. The struct only pairs them and does not check that
            // the result belongs to this intent.
            Intent = intent;
            Result = result;
        }
    }
}
