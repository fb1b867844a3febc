using System;

namespace TradeSystem.Abstractions.Trading
{
    /// <summary>
    /// Результат попытки создать ордер на бирже.
    /// Не содержит бизнес-логики — только сигнал и минимально необходимые данные.
    /// </summary>
    public readonly struct OrderExecutionResult
    {
        /// <summary>
        /// Признак успешного ответа биржи (ордер принят).
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Идентификатор ордера на бирже, если Success = true.
        /// </summary>
        public long? OrderId { get; }

        /// <summary>
        /// Клиентский идентификатор ордера (clientOrderId), если Success = true.
        /// </summary>
        public string? ClientOrderId { get; }

        /// <summary>
        /// Статус ордера на бирже (NEW, PARTIALLY_FILLED, FILLED), если Success = true.
        /// </summary>
        public string? Status { get; }

        /// <summary>
        /// Исполненное количество по итогам ответа, если Success = true.
        /// </summary>
        public decimal ExecutedQuantity { get; }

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
        /// Ордер полностью исполнен.
        /// </summary>
        public bool IsFilled => Status == "FILLED";

        /// <summary>
        /// As with the other result structs, default(OrderExecutionResult) gives Success false,
        /// Status null and ErrorMessage null.
        /// </summary>
        private OrderExecutionResult(bool success, long? orderId, string? clientOrderId, string? status, decimal executedQuantity, string? errorMessage, int? errorCode, DateTimeOffset? responseTimestamp)
        {
            Success = success;
            OrderId = orderId;
            ClientOrderId = clientOrderId;
            Status = status;
            ExecutedQuantity = executedQuantity;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
            ResponseTimestamp = responseTimestamp;
        }

        /// <summary>
        /// Status is kept as the raw exchange string. ExecutedQuantity defaults to 0m when the
        /// caller has no fill data.
        /// </summary>
        public static OrderExecutionResult Succeeded(long orderId, string clientOrderId, string status, decimal executedQuantity = 0m, DateTimeOffset? responseTimestamp = null) =>
            new OrderExecutionResult(
                success: true,
                orderId: orderId,
                clientOrderId: clientOrderId,
                status: status,
                executedQuantity: executedQuantity,
                errorMessage: null,
                errorCode: null,
                responseTimestamp: responseTimestamp);

        /// <summary>
        /// Failure always sets Status to null and ExecutedQuantity to 0m, so IsFilled is false for
        /// every failed result.
        /// </summary>
        public static OrderExecutionResult Failed(string errorMessage, int? errorCode = null, DateTimeOffset? responseTimestamp = null) =>
            new OrderExecutionResult(
                success: false,
                orderId: null,
                clientOrderId: null,
                status: null,
                executedQuantity: 0m,
                errorMessage: errorMessage,
                errorCode: errorCode,
                responseTimestamp: responseTimestamp);
    }
}
