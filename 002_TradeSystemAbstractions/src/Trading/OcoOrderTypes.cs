using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Abstractions.Trading
{
    /// <summary>
    /// Запрос на выставление пары OCO.
    /// </summary>
    public readonly struct OcoOrderRequest
    {
        /// <summary>
        /// Инструмент (symbol + рынок).
        /// </summary>
        public Instrument Instrument { get; }

        /// <summary>
        /// Сторона заявок пары.
        /// </summary>
        public OrderSide Side { get; }

        /// <summary>
        /// Количество базового актива в каждой заявке связки.
        /// </summary>
        public decimal Quantity { get; }

        /// <summary>
        /// Цена срабатывания стоп-заявки.
        /// </summary>
        public decimal StopTriggerPrice { get; }

        /// <summary>
        /// Цена тейк-профита.
        /// </summary>
        public decimal TakeProfitPrice { get; }

        /// <summary>
        /// Создаёт запрос на выставление пары OCO.
        /// </summary>
        public OcoOrderRequest(
            Instrument instrument,
            OrderSide side,
            decimal quantity,
            decimal stopTriggerPrice,
            decimal takeProfitPrice)
        {
            // No checks are made here. Quantity and prices may be zero or negative, and there is
            // no validation that the stop and take-profit prices lie on the correct sides for the
            // chosen side.
            Instrument = instrument;
            Side = side;
            Quantity = quantity;
            StopTriggerPrice = stopTriggerPrice;
            TakeProfitPrice = takeProfitPrice;
        }
    }

    /// <summary>
    /// Результат выставления OCO. Параллельно
    /// <see cref="OrderExecutionResult"/>: без бизнес-логики — только успех/неуспех,
    /// реквизиты заявок связки и минимум ошибки.
    /// </summary>
    public readonly struct OcoOrderResult
    {
        /// <summary>
        /// Признак успешного ответа биржи (связка заведена).
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Идентификатор связки на бирже, если <see cref="Success"/> = true.
        /// </summary>
        public long? OrderListId { get; }

        /// <summary>
        /// Идентификатор заявки-стопа, если <see cref="Success"/> = true.
        /// </summary>
        public long? StopOrderId { get; }

        /// <summary>
        /// Клиентский идентификатор заявки-стопа, если <see cref="Success"/> = true.
        /// </summary>
        public string? StopClientOrderId { get; }

        /// <summary>
        /// Идентификатор заявки-тейкпрофита, если <see cref="Success"/> = true.
        /// </summary>
        public long? TakeProfitOrderId { get; }

        /// <summary>
        /// Клиентский идентификатор заявки-тейкпрофита, если <see cref="Success"/> = true.
        /// </summary>
        public string? TakeProfitClientOrderId { get; }

        /// <summary>
        /// Текстовое описание ошибки от биржи, если <see cref="Success"/> = false.
        /// </summary>
        public string? ErrorMessage { get; }

        /// <summary>
        /// Код ошибки биржи, если <see cref="Success"/> = false и биржа его передала.
        /// </summary>
        public int? ErrorCode { get; }

        /// <summary>
        /// Создаёт результат.
        /// </summary>
        private OcoOrderResult(
            bool success,
            long? orderListId,
            long? stopOrderId,
            string? stopClientOrderId,
            long? takeProfitOrderId,
            string? takeProfitClientOrderId,
            string? errorMessage,
            int? errorCode)
        {
            // Only built through Succeeded or Failed, so the list ID and all four order references
            // are either all set or all null. A default value has Success false and nulls
            // everywhere.
            Success = success;
            OrderListId = orderListId;
            StopOrderId = stopOrderId;
            StopClientOrderId = stopClientOrderId;
            TakeProfitOrderId = takeProfitOrderId;
            TakeProfitClientOrderId = takeProfitClientOrderId;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
        }

        /// <summary>Успешный результат.</summary>
        public static OcoOrderResult Succeeded(
            long orderListId,
            long stopOrderId, string stopClientOrderId,
            long takeProfitOrderId, string takeProfitClientOrderId) =>
            new OcoOrderResult(
                success: true,
                orderListId: orderListId,
                stopOrderId: stopOrderId,
                stopClientOrderId: stopClientOrderId,
                takeProfitOrderId: takeProfitOrderId,
                takeProfitClientOrderId: takeProfitClientOrderId,
                errorMessage: null,
                errorCode: null);

        /// <summary>Неуспешный результат.</summary>
        public static OcoOrderResult Failed(string errorMessage, int? errorCode = null) =>
            new OcoOrderResult(
                success: false,
                orderListId: null,
                stopOrderId: null,
                stopClientOrderId: null,
                takeProfitOrderId: null,
                takeProfitClientOrderId: null,
                errorMessage: errorMessage,
                errorCode: errorCode);
    }

    /// <summary>
    /// Событие сработавшего stop/take.
    /// Несёт инструмент, тип сработавшей заявки, саму заявку и рыночную цену срабатывания.
    /// </summary>
    public sealed class StopTakeTriggeredEvent
    {
        /// <summary>
        /// Инструмент, по которому сработала заявка.
        /// </summary>
        public Instrument Instrument { get; }

        /// <summary>
        /// Тип сработавшей заявки.
        /// </summary>
        public StopTakeType Type { get; }

        /// <summary>
        /// Сработавшая заявка.
        /// </summary>
        public StopTakeOrder Order { get; }

        /// <summary>
        /// Рыночная цена, при которой сработала заявка.
        /// </summary>
        public decimal TriggerMarketPrice { get; }

        /// <summary>
        /// Создаёт событие срабатывания stop/take.
        /// </summary>
        public StopTakeTriggeredEvent(Instrument instrument, StopTakeType type, StopTakeOrder order, decimal triggerMarketPrice)
        {
            // The order and instrument are stored by reference. ToString dereferences
            // Instrument.Symbol, so it needs a non-null instrument.
            Instrument = instrument;
            Type = type;
            Order = order;
            TriggerMarketPrice = triggerMarketPrice;
        }

        /// <summary>
        /// Строковое представление — для отладочного лога.
        /// </summary>
        public override string ToString() =>
            $"{Type} сработал для {Instrument.Symbol.Value} при цене {TriggerMarketPrice}";
    }
}
