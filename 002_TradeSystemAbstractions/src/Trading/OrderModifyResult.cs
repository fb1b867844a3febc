using System;

namespace TradeSystem.Abstractions.Trading
{
    /// <summary>
    /// Результат попытки отредактировать ордер на бирже.
    /// Не содержит бизнес-логики — только сигнал и минимально необходимые данные.
    /// </summary>
    public readonly struct OrderModifyResult
    {
        /// <summary>
        /// Признак успешного ответа биржи (ордер отредактирован).
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Идентификатор отредактированного ордера на бирже, если <see cref="Success"/> = true.
        /// </summary>
        public long? OrderId { get; }

        /// <summary>
        /// Клиентский идентификатор отредактированного ордера, если <see cref="Success"/> = true.
        /// </summary>
        public string? ClientOrderId { get; }

        /// <summary>
        /// Текстовое описание ошибки от биржи, если <see cref="Success"/> = false.
        /// </summary>
        public string? ErrorMessage { get; }

        /// <summary>
        /// Код ошибки биржи, если <see cref="Success"/> = false и она его передала.
        /// </summary>
        public int? ErrorCode { get; }

        /// <summary>
        /// Время ответа биржи (UTC); null — не захватывалось.
        /// </summary>
        public DateTimeOffset? ResponseTimestamp { get; }

        /// <summary>
        /// The constructor is private, so only Succeeded and Failed can build a result, and each
        /// sets exactly one group of fields. A default value still yields Success false with a null
        /// ErrorMessage.
        /// </summary>
        private OrderModifyResult(bool success, long? orderId, string? clientOrderId, string? errorMessage, int? errorCode, DateTimeOffset? responseTimestamp)
        {
            Success = success;
            OrderId = orderId;
            ClientOrderId = clientOrderId;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
            ResponseTimestamp = responseTimestamp;
        }

        /// <summary>
        /// A successful modify reports the order's IDs as returned by the exchange after editing.
        /// </summary>
        public static OrderModifyResult Succeeded(long orderId, string clientOrderId, DateTimeOffset? responseTimestamp = null) =>
            new OrderModifyResult(
                success: true,
                orderId: orderId,
                clientOrderId: clientOrderId,
                errorMessage: null,
                errorCode: null,
                responseTimestamp: responseTimestamp);

        /// <summary>
        /// On failure, both IDs are null. ErrorCode is optional because not every exchange returns
        /// one.
        /// </summary>
        public static OrderModifyResult Failed(string errorMessage, int? errorCode = null, DateTimeOffset? responseTimestamp = null) =>
            new OrderModifyResult(
                success: false,
                orderId: null,
                clientOrderId: null,
                errorMessage: errorMessage,
                errorCode: errorCode,
                responseTimestamp: responseTimestamp);
    }
}
