namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Результат отмены ордера.
/// </summary>
public readonly struct CancelOrderResult
{
    /// <summary>
    /// Была ли отмена успешной.
    /// </summary>
    public bool Success { get; }

    /// <summary>
    /// ID отмененного ордера.
    /// </summary>
    public long? OrderId { get; }

    /// <summary>
    /// Сообщение об ошибке (если неудача).
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Код ошибки (если неудача).
    /// </summary>
    public int? ErrorCode { get; }

    /// <summary>
    /// Был ли ордер уже отменен ранее.
    /// </summary>
    public bool WasAlreadyProcessed { get; }

    /// <summary>
    /// Only the factories below create results, so a successful result always has an OrderId and no
    /// error, and a failed one never has an OrderId.
    /// </summary>
    private CancelOrderResult(bool success, long? orderId, string? errorMessage, int? errorCode, bool wasAlreadyProcessed)
    {
        Success = success;
        OrderId = orderId;
        ErrorMessage = errorMessage;
        ErrorCode = errorCode;
        WasAlreadyProcessed = wasAlreadyProcessed;
    }

    /// <summary>
    /// Создать успешный результат.
    /// </summary>
    public static CancelOrderResult Successful(long orderId)
    {
        return new CancelOrderResult(success: true, orderId: orderId, errorMessage: null, errorCode: null, wasAlreadyProcessed: false);
    }

    /// <summary>
    /// Создать результат для ордера, который уже был отменен ранее.
    /// Считаем это успешным результатом, так как цель достигнута.
    /// </summary>
    public static CancelOrderResult AlreadyProcessed(long orderId)
    {
        // Success stays true so callers treat an already missing order as cancelled;
        // WasAlreadyProcessed alone tells the two cases apart.
        return new CancelOrderResult(success: true, orderId: orderId, errorMessage: null, errorCode: null, wasAlreadyProcessed: true);
    }

    /// <summary>
    /// Создать неудачный результат.
    /// </summary>
    public static CancelOrderResult Failed(string errorMessage, int? errorCode = null)
    {
        return new CancelOrderResult(success: false, orderId: null, errorMessage: errorMessage, errorCode: errorCode, wasAlreadyProcessed: false);
    }

    /// <summary>
    /// Создать результат недоступности сервиса.
    /// </summary>
    public static CancelOrderResult ServiceUnavailable(string message)
    {
        // Shaped the same as Failed without a code; callers cannot distinguish a missing service
        // from another failure except by the message.
        return new CancelOrderResult(success: false, orderId: null, errorMessage: message, errorCode: null, wasAlreadyProcessed: false);
    }
}
