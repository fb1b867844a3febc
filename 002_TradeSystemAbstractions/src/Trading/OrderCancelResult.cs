using System;

namespace TradeSystem.Abstractions.Trading
{
    /// <summary>
    /// Результат попытки отменить ордер на бирже.
    /// Не содержит бизнес-логики — только сигнал и минимально необходимые данные.
    /// </summary>
    public readonly struct OrderCancelResult
    {
        /// <summary>
        /// Признак успешного ответа биржи (ордер отменён).
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Идентификатор отменённого ордера на бирже, если Success = true.
        /// </summary>
        public long? OrderId { get; }

        /// <summary>
        /// Клиентский идентификатор отменённого ордера, если Success = true.
        /// </summary>
        public string? ClientOrderId { get; }

        /// <summary>
        /// Текстовое описание ошибки от биржи, если Success = false.
        /// </summary>
        public string? ErrorMessage { get; }

        /// <summary>
        /// Код ошибки биржи, если Success = false и биржа его передала.
        /// </summary>
        public int? ErrorCode { get; }

        /// <summary>
        /// Время ответа биржи (UTC); null — не захватывалось.
        /// </summary>
        public DateTimeOffset? ResponseTimestamp { get; }

        /// <summary>
        /// Because this is a struct, default(OrderCancelResult) has Success false and ErrorMessage
        /// null. A check such as "failed, so show ErrorMessage" must tolerate null.
        /// </summary>
        private OrderCancelResult(bool success, long? orderId, string? clientOrderId, string? errorMessage, int? errorCode, DateTimeOffset? responseTimestamp)
        {
            Success = success;
            OrderId = orderId;
            ClientOrderId = clientOrderId;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
            ResponseTimestamp = responseTimestamp;
        }

        /// <summary>
        /// The success path requires a non-null order ID and client ID. Error fields are always
        /// null here.
        /// </summary>
        public static OrderCancelResult Succeeded(long orderId, string clientOrderId, DateTimeOffset? responseTimestamp = null) =>
            new OrderCancelResult(
                success: true,
                orderId: orderId,
                clientOrderId: clientOrderId,
                errorMessage: null,
                errorCode: null,
                responseTimestamp: responseTimestamp);

        /// <summary>
        /// On failure, both IDs are null. ErrorCode stays null when the exchange sent no code.
        /// </summary>
        public static OrderCancelResult Failed(string errorMessage, int? errorCode = null, DateTimeOffset? responseTimestamp = null) =>
            new OrderCancelResult(
                success: false,
                orderId: null,
                clientOrderId: null,
                errorMessage: errorMessage,
                errorCode: errorCode,
                responseTimestamp: responseTimestamp);
    }
}
