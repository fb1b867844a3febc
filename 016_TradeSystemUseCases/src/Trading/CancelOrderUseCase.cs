using Microsoft.Extensions.Logging;

using TradeSystem.Abstractions.Metrics;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Use-case для отмены ордера на бирже.
/// Обработка:
/// 1. Получить execution service через фабрику
/// 2. Вызвать Cancel
/// 3. Опубликовать latency, при успехе - удалить ордер из store
/// </summary>
public sealed class CancelOrderUseCase
{
    private readonly IOrderExecutionServiceFactory _serviceFactory;
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly ILatencyMetricsService _latencyMetricsService;
    private readonly ILogger<CancelOrderUseCase> _logger;

    /// <summary>
    /// Код ошибки биржи Binance - ордер не найден или уже исполнен.
    /// </summary>
    private const int OrderNotFoundErrorCode = -2011;

    /// <summary>
    /// Код ошибки биржи BitGet - ордер не найден или уже исполнен.
    /// </summary>
    private const int BitgetOrderNotFoundErrorCode = 110001;

    /// <summary>
    /// Конструктор - зависимости через DI.
    /// </summary>
    public CancelOrderUseCase(
        IOrderExecutionServiceFactory serviceFactory,
        IActiveOrderStore activeOrderStore,
        ILatencyMetricsService latencyMetricsService,
        ILogger<CancelOrderUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _activeOrderStore = activeOrderStore;
        _latencyMetricsService = latencyMetricsService;
        _logger = logger;
    }

    /// <summary>
    /// Выполнить отмену ордера.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи (ExchangeId).</param>
    /// <param name="marketType">Тип рынка.</param>
    /// <param name="symbol">Символ инструмента.</param>
    /// <param name="orderId">ID ордера на бирже.</param>
    /// <param name="clientOrderId">ClientOrderId ордера.</param>
    /// <param name="requestTimestamp">Время отправки (UTC) для расчета latency.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Результат отмены.</returns>
    public async Task<CancelOrderResult> Execute(
        string exchangeId,
        MarketType marketType,
        string symbol,
        long orderId,
        string clientOrderId,
        DateTimeOffset requestTimestamp,
        CancellationToken cancellationToken = default)
    {
        // A single cancel; the store entry is removed only when the exchange confirms the cancel
        // or reports the order as unknown.
        _logger.LogInformation(
            "Начало отмены ордера: {Exchange} {Market} {Symbol} OrderId={OrderId}, ClientOrderId={ClientOrderId}",
            exchangeId, marketType, symbol, orderId, clientOrderId);

        // 1. Получить execution service
        var service = _serviceFactory.GetService(exchangeId, marketType);
        // A missing service for the exchange and market returns ServiceUnavailable without
        // publishing latency or touching the store.
        if (service == null)
        {
            var noServiceMsg = $"Сервис обмена не найден для {exchangeId}/{marketType}";
            _logger.LogWarning("Отмена ордера: {Message}", noServiceMsg);
            return CancelOrderResult.ServiceUnavailable(noServiceMsg);
        }

        // Any exception from the exchange call or metric publishing becomes a Failed result
        // without an error code, leaving the order in the store.
        try
        {
            // 2. Вызвать отмену
            var result = await service.Cancel(
                symbol,
                orderId,
                clientOrderId);

            // 3. Фиксируем latency до удаления ордера из store.
            var responseTimestamp = result.ResponseTimestamp ?? DateTimeOffset.UtcNow;
            // The exchange's own response time is preferred; without it the local receive time is
            // used. A request at 12:00:00.100 and a response at 12:00:00.350 give 250 ms.
            var realLatency = responseTimestamp - requestTimestamp;

            // Latency is published for failed cancels too, with Success marking the outcome.
            _latencyMetricsService.Publish(new LatencyMetric(
                actionType: LatencyActionType.CancelOrder,
                exchangeId: exchangeId,
                symbol: symbol,
                marketType: marketType,
                latency: realLatency,
                success: result.Success,
                timestamp: DateTimeOffset.UtcNow));

            // 4. Обработать результат с учетом биржи.
            return HandleCancellationResult(result, symbol, orderId, exchangeId, marketType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Исключение при отмене ордера {OrderId}", orderId);
            return CancelOrderResult.Failed($"Ошибка отмены: {ex.Message}");
        }
    }

    #region Обработка результата отмены

    /// <summary>
    /// Обработать результат отмены ордера.
    /// </summary>
    private CancelOrderResult HandleCancellationResult(
        OrderCancelResult result,
        string symbol,
        long orderId,
        string exchangeId,
        MarketType marketType)
    {
        if (result.Success)
        {
            _logger.LogInformation(
                "Ордер отменён успешно: {Exchange} {Market} OrderId={OrderId}, Symbol={Symbol}",
                exchangeId, marketType, result.OrderId, symbol);

            // Удаляем из store.
            _activeOrderStore.Remove(orderId, symbol);

            return CancelOrderResult.Successful(orderId);
        }

        // Биржа возвращает ошибку, проверяем, не связана ли она с тем что ордер уже не существует.
        if (result.ErrorCode == OrderNotFoundErrorCode || result.ErrorCode == BitgetOrderNotFoundErrorCode)
        {
            _logger.LogInformation(
                "Ордер уже отменён/исполнен на бирже: {Exchange} {Market} OrderId={OrderId}, Symbol={Symbol}",
                exchangeId, marketType, orderId, symbol);

            // Удаляем из store.
            _activeOrderStore.Remove(orderId, symbol);

            return CancelOrderResult.AlreadyProcessed(orderId);
        }

        // Другие ошибки - возвращаем ошибку без удаления из store
        string errorMessage = result.ErrorMessage ?? "Неизвестная ошибка биржи";
        _logger.LogWarning(
            "Отмена ордера не удалась: {Exchange} {Market} OrderId={OrderId}, Symbol={Symbol}, error={Error} (код: {Code})",
            exchangeId, marketType, orderId, symbol, errorMessage, result.ErrorCode);

        return CancelOrderResult.Failed(errorMessage, result.ErrorCode);
    }

    #endregion
}
