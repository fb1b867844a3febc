using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Metrics;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// 주문 실행 서비스 (자동 주문 실행 담당)
/// 
/// 역할:
/// - MDI 시스템에서 자동 주문 실행
/// - OrderIntent 구독을 통한 자동 주문 실행
/// - API 서비스를 통해 실제 주문 실행
/// </summary>
public sealed class ExecuteOrderUseCase : IDisposable
{
    #region Fields
    
    /// <summary>
    /// 주문 의도 서비스 (OrderIntent 구독용)
    /// </summary>
    private readonly ITradingIntentService _tradingIntentService;
    
    /// <summary>
    /// 주문 실행 서비스 팩토리
    /// </summary>
    private readonly IOrderExecutionServiceFactory _executionServiceFactory;
    
    /// <summary>
    /// 활성 주문 상태 저장소
    /// </summary>
    private readonly IActiveOrderStore _activeOrderStore;
    
    /// <summary>
    /// 주문 생성 시간 측정 서비스
    /// </summary>
    private readonly ILatencyMetricsService _latencyMetricsService;
    
    /// <summary>
    /// Private 연결 상태 확인 서비스
    /// </summary>
    private readonly IPrivateConnectionCheck _privateConnectionCheck;
    
    /// <summary>
    /// 로거
    /// </summary>
    private readonly ILogger<ExecuteOrderUseCase> _logger;
    
    /// <summary>
    /// OrderIntent 구독
    /// </summary>
    private IDisposable? _tradingIntentSubscription;
    
    /// <summary>
    /// Dispose 플래그
    /// </summary>
    private bool _disposed;
    
    #endregion
    
    #region Constructor & Lifecycle
    
    /// <summary>
    /// ExecuteOrderUseCase 생성자
    /// </summary>
    /// <param name="tradingIntentService">주문 의도 서비스</param>
    /// <param name="executionServiceFactory">주문 실행 서비스 팩토리</param>
    /// <param name="activeOrderStore">활성 주문 상태 저장소</param>
    /// <param name="latencyMetricsService">주문 생성 시간 측정 서비스</param>
    /// <param name="privateConnectionCheck">Private 연결 상태 확인 서비스</param>
    /// <param name="logger">로거</param>
    public ExecuteOrderUseCase(
        ITradingIntentService tradingIntentService,
        IOrderExecutionServiceFactory executionServiceFactory,
        IActiveOrderStore activeOrderStore,
        ILatencyMetricsService latencyMetricsService,
        IPrivateConnectionCheck privateConnectionCheck,
        ILogger<ExecuteOrderUseCase> logger)
    {
        _tradingIntentService = tradingIntentService;
        _executionServiceFactory = executionServiceFactory;
        _activeOrderStore = activeOrderStore;
        _latencyMetricsService = latencyMetricsService;
        _privateConnectionCheck = privateConnectionCheck;
        _logger = logger;
    }
    
    #endregion
    
    #region Public Methods
    
    /// <summary>
    /// 주문 자동 실행 시작 (OrderIntent 구독)
    /// </summary>
    public void StartAutoExecution()
    {
        // A second Subscribe would leak the first subscription and execute every intent twice, so
        // a repeat start only logs a warning.
        if (_tradingIntentSubscription != null)
        {
            _logger.LogWarning("Auto execution already started");
            return;
        }
        
        _tradingIntentSubscription = _tradingIntentService.Subscribe(OnOrderIntent);
        
        _logger.LogInformation("Auto order execution started");
    }
    
    /// <summary>
    /// 주문 자동 실행 중지
    /// </summary>
    public void StopAutoExecution()
    {
        // This is safe to call when auto execution was never started or is already stopped. A
        // later StartAutoExecution can subscribe again.
        _tradingIntentSubscription?.Dispose();
        _tradingIntentSubscription = null;
        
        _logger.LogInformation("Auto order execution stopped");
    }
    
    /// <summary>
    /// 주문 실행
    /// </summary>
    public async Task<OrderExecutionResult> Execute(
        OrderIntent intent,
        CancellationToken cancellationToken = default)
    {
        // Manual execution shares the same path as auto execution, including result publishing and
        // active-order tracking. Unlike OnOrderIntent, exceptions here propagate to the caller.
        return await ExecuteOrder(intent, cancellationToken);
    }
    
    #endregion
    
    #region Auto Execution
    
    /// <summary>
    /// 주문 의도 수신 시 자동 실행
    /// </summary>
    private async void OnOrderIntent(OrderIntent intent)
    {
        // This is async void, so any exception escaping it could not be observed by the
        // subscriber. Failures are therefore caught and logged here, and the intent stream keeps
        // delivering.
        try
        {
            // Auto-executed intents cannot be cancelled, because there is no caller to supply a
            // token.
            await ExecuteOrder(intent, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute intent {Intent}", intent);
        }
    }
    
    /// <summary>
    /// 주문 의도 실행
    /// </summary>
    private async Task<OrderExecutionResult> ExecuteOrder(
        OrderIntent intent,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Executing intent: Exchange={ExchangeId}, MarketType={MarketType}, Side={Side}, Quantity={Quantity}, Symbol={Symbol}, Price={Price}, Type={Type}, Source={Source}, StopPrice={StopPrice}, ReduceOnly={ReduceOnly}, SourceWindowId={SourceWindowId}, BestBidPrice={BestBidPrice}, BestAskPrice={BestAskPrice}, IntendedQuoteAmount={IntendedQuoteAmount}",
            intent.Instrument.ExchangeId, intent.Instrument.MarketType, intent.Side, intent.Quantity.Value, intent.Instrument.Symbol.Value, intent.Price.Value, intent.Type, intent.Source,
            intent.StopPrice?.ToString() ?? "N/A", intent.ReduceOnly, intent.SourceWindowId ?? "N/A",
            intent.BestBidPrice?.ToString() ?? "N/A", intent.BestAskPrice?.ToString() ?? "N/A", intent.IntendedQuoteAmount?.ToString() ?? "N/A");
        
        // Private 연결 상태 확인 (거래소와 무관하게 항상 체크)
        if (!_privateConnectionCheck.IsPrivateConnectionReady(intent.Instrument.ExchangeId))
        {
            _logger.LogWarning(
                "Private connection not ready for {ExchangeId}_{MarketType}_{Symbol}, skipping order execution",
                intent.Instrument.ExchangeId, intent.Instrument.MarketType, intent.Instrument.Symbol.Value);
            
            // 대기 중(pending) 상태 주문 제거 정책
            if (!string.IsNullOrEmpty(intent.PendingClientOrderId))
            {
                // A skipped order will never be confirmed, so its pending placeholder is removed
                // here.
                _activeOrderStore.RemoveByClientOrderId(intent.PendingClientOrderId, intent.Instrument.Symbol.Value);
            }
            
            // The failure is published as well as returned, so subscribers learn the outcome even
            // though no order reached the exchange.
            var result = OrderExecutionResult.Failed("Private connection not ready.", -1);
            _tradingIntentService.PublishExecutionResult(intent, result);
            return result;
        }
        
        // 1. 실행 서비스 가져오기 (Instrument 기준)
        var executionService = _executionServiceFactory.GetService(intent.Instrument.ExchangeId, intent.Instrument.MarketType);
        
        // An exchange and market-type pair with no registered service is rejected without
        // contacting any exchange. The pending placeholder is still cleaned up so it is not left
        // dangling.
        if (executionService == null)
        {
            var error = $"No execution service registered for {intent.Instrument.ExchangeId}_{intent.Instrument.MarketType}";
            _logger.LogWarning("{Error} - order rejected", error);
            
            // 대기 중(pending) 상태 주문 제거 정책
            if (!string.IsNullOrEmpty(intent.PendingClientOrderId))
            {
                _activeOrderStore.RemoveByClientOrderId(intent.PendingClientOrderId, intent.Instrument.Symbol.Value);
            }
            
            var result = OrderExecutionResult.Failed(error);
            _tradingIntentService.PublishExecutionResult(intent, result);
            return result;
        }

        // 2. 주문 실행 (인터페이스 호출, Instrument 직접 사용)
        var executionResult = await executionService.Execute(intent, cancellationToken);

        // 주문 실행 완료 후 대기 중(pending) 주문 제거
        if (!string.IsNullOrEmpty(intent.PendingClientOrderId))
        {
            // The pending entry is removed after the exchange call returns, whether it succeeded
            // or failed. The active order, if any, is added below under the exchange-assigned
            // ClientOrderId. If Execute throws, this removal is skipped and the pending entry
            // stays in the store.
            _activeOrderStore.RemoveByClientOrderId(intent.PendingClientOrderId, intent.Instrument.Symbol.Value);
        }

        // 3. 측정 항목 기록
        var endTime = executionResult.ResponseTimestamp ?? DateTimeOffset.UtcNow;
        // Latency spans intent creation to the exchange response, so time spent in the intent
        // stream and the connection checks is included. Without a response timestamp, the current
        // time is used as the end point.
        var totalDuration = endTime - intent.CreatedAt;

        _latencyMetricsService.Publish(new LatencyMetric(
            LatencyActionType.PlaceOrder,
            intent.Instrument.ExchangeId,
            intent.Instrument.Symbol.Value,
            intent.Instrument.MarketType,
            totalDuration,
            executionResult.Success,
            DateTimeOffset.UtcNow));

        // 4. 결과 처리
        if (executionResult.Success)
        {
            _logger.LogInformation(
                "Order executed successfully: Exchange={ExchangeId}, MarketType={MarketType}, OrderId={OrderId}, ClientOrderId={ClientOrderId}, Status={Status}, ExecutedQuantity={ExecutedQuantity}, Symbol={Symbol}, Side={Side}, Type={Type}, TotalDurationMs={TotalDurationMs}",
                intent.Instrument.ExchangeId, intent.Instrument.MarketType, executionResult.OrderId, executionResult.ClientOrderId,
                executionResult.Status, executionResult.ExecutedQuantity, intent.Instrument.Symbol.Value, intent.Side, intent.Type, (int)totalDuration.TotalMilliseconds);

            var isStopLimit = intent.Type == OrderType.StopLossLimit || intent.Type == OrderType.StopLoss ||
                              intent.Type == OrderType.TakeProfitLimit || intent.Type == OrderType.TakeProfit;
            var isStrategicCancel = isStopLimit && intent.Source == OrderIntentSource.Unknown;
            // Stop and take-profit orders whose intent source is Unknown are never registered
            // as active. Orders missing an OrderId or ClientOrderId, and orders already filled,
            // are also skipped. Only an order that is still open and has both identifiers gets
            // tracked.
            if (executionResult.OrderId.HasValue && !string.IsNullOrEmpty(executionResult.ClientOrderId) && !executionResult.IsFilled && !isStrategicCancel)
            {
                // Remaining quantity is the requested quantity minus what the exchange reported as
                // executed. Example: 10 requested with 3 executed leaves 7 to track.
                var remainingQuantity = intent.Quantity.Value - executionResult.ExecutedQuantity;
                // A positive StopPrice becomes the tracked price; a null, zero or negative one
                // falls back to Price. Example: StopPrice 0 and Price 100 track 100, while
                // StopPrice 95 tracks 95.
                var trackedPrice = intent.StopPrice is > 0 ? intent.StopPrice.Value : intent.Price.Value;

                // 주문 유형과 출처로 ActiveOrderKind 계산
                ActiveOrderKind kind = intent.Type switch
                {
                    OrderType.StopLossLimit or OrderType.StopLoss =>
                        intent.Source == OrderIntentSource.Chart ? ActiveOrderKind.StopLoss : ActiveOrderKind.PendingStop,
                    OrderType.TakeProfitLimit or OrderType.TakeProfit =>
                        ActiveOrderKind.TakeProfit,
                    _ => ActiveOrderKind.Regular,
                };

                // Only the exact status string "NEW" maps to Pending. Every other status of an
                // unfilled successful order is stored as PartiallyFilled.
                var activeOrder = new ActiveOrder(
                    executionResult.OrderId.Value,
                    executionResult.ClientOrderId,
                    intent.Instrument.Symbol.Value,
                    intent.Instrument.ExchangeId,
                    intent.Instrument.MarketType,
                    trackedPrice,
                    remainingQuantity,
                    intent.Quantity.Value,
                    intent.Side,
                    executionResult.Status == "NEW" ? OrderStatus.Pending : OrderStatus.PartiallyFilled,
                    intent.SourceWindowId,
                    DateTimeOffset.UtcNow,
                    intent.IntendedQuoteAmount,
                    kind);
                _activeOrderStore.AddOrUpdate(activeOrder);

                _logger.LogInformation(
                    "Active order registered: Exchange={ExchangeId}, MarketType={MarketType}, OrderId={OrderId}, ClientOrderId={ClientOrderId}, Symbol={Symbol}, Status={Status}, TrackedPrice={TrackedPrice}, Kind={Kind}, Side={Side}, RemainingQuantity={RemainingQuantity}, IntendedQuoteAmount={IntendedQuoteAmount}",
                    intent.Instrument.ExchangeId, intent.Instrument.MarketType, executionResult.OrderId, executionResult.ClientOrderId, intent.Instrument.Symbol.Value, executionResult.Status,
                    trackedPrice, kind, intent.Side, remainingQuantity,
                    intent.IntendedQuoteAmount?.ToString() ?? "N/A");
            }
            else if (executionResult.IsFilled)
            {
                _logger.LogDebug("Order completed immediately, not adding to active orders: OrderId={OrderId}",
                    executionResult.OrderId);
            }
        }
        else
        {
            _logger.LogWarning(
                "Order execution failed: Exchange={ExchangeId}, MarketType={MarketType}, Symbol={Symbol}, Side={Side}, Type={Type}, Error={Error}, ErrorCode={ErrorCode}, TotalDurationMs={TotalDurationMs}",
                intent.Instrument.ExchangeId, intent.Instrument.MarketType, intent.Instrument.Symbol.Value, intent.Side, intent.Type, executionResult.ErrorMessage, executionResult.ErrorCode, (int)totalDuration.TotalMilliseconds);
        }

        // 5. 주문 실행 완료 이벤트 발행
        _tradingIntentService.PublishExecutionResult(intent, executionResult);

        return executionResult;
    }
    
    #endregion
    
    #region Dispose
    
    public void Dispose()
    {
        // Repeated Dispose calls are no-ops after the first.
        if (_disposed)
        {
            return;
        }
        
        _disposed = true;
        
        // Stopping unsubscribes from the intent stream, so no new auto orders begin after
        // disposal. Orders already in flight still run to completion.
        StopAutoExecution();
        
        _logger.LogDebug("ExecuteOrderService disposed");
    }
    
    #endregion
}
