/*
 * Wraps the observable user-data streams of an IUserDataStreamService in callback-style
 * subscriptions. Each method subscribes the caller's handler to updates, logs errors and forwards
 * them to an optional error callback, and logs completion. It then returns the subscription
 * handle, and disposing that handle ends the subscription.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.UserData;

/// <summary>
/// 사용자 데이터 실시간 구독 유스케이스
/// Application 계층의 비즈니스 로직 - 사용자 데이터 스트림 구독
/// </summary>
public sealed class SubscribeToUserDataUseCase
{
    private readonly IUserDataStreamService _service;
    private readonly ILogger<SubscribeToUserDataUseCase> _logger;

    public SubscribeToUserDataUseCase(
        IUserDataStreamService service,
        ILogger<SubscribeToUserDataUseCase> logger)
    {
        _service = service;
        _logger = logger;
    }

    public IDisposable SubscribeAccountPositions(
        Action<IAccountPositionUpdate> onUpdate,
        Action<Exception>? onError = null)
    {
        _logger.LogInformation("Subscribing to account position updates");

        // Updates go straight to onUpdate. After an error the Rx sequence terminates, so no
        // further updates arrive, and a new subscription is needed to resume.
        return _service.SubscribeAccountPositions()
            .Subscribe(
                onNext: onUpdate,
                onError: ex =>
                {
                    _logger.LogError(ex, "Error in account position subscription");
                    // The optional error callback runs only after the error is logged. If none is
                    // supplied, the error is only logged.
                    onError?.Invoke(ex);
                },
                onCompleted: () => _logger.LogInformation("Account position subscription completed"));
    }

    public IDisposable SubscribeBalanceUpdates(
        Action<IBalanceUpdate> onUpdate,
        Action<Exception>? onError = null)
    {
        _logger.LogInformation("Subscribing to balance updates");

        // Follows the same pattern as account positions. The returned IDisposable is the caller's
        // only way to stop balance updates, so it must be kept and disposed.
        return _service.SubscribeBalanceUpdates()
            .Subscribe(
                onNext: onUpdate,
                onError: ex =>
                {
                    _logger.LogError(ex, "Error in balance subscription");
                    onError?.Invoke(ex);
                },
                onCompleted: () => _logger.LogInformation("Balance subscription completed"));
    }

    public IDisposable SubscribeExecutionReports(
        Action<IExecutionReport> onReport,
        Action<Exception>? onError = null)
    {
        _logger.LogInformation("Subscribing to execution reports");

        // Execution reports use the same log-then-forward error handling. Completion is only
        // logged and is never passed to the caller.
        return _service.SubscribeExecutionReports()
            .Subscribe(
                onNext: onReport,
                onError: ex =>
                {
                    _logger.LogError(ex, "Error in execution report subscription");
                    onError?.Invoke(ex);
                },
                onCompleted: () => _logger.LogInformation("Execution report subscription completed"));
    }

    public IDisposable SubscribeListStatus(
        Action<IListStatusUpdate> onStatus,
        Action<Exception>? onError = null)
    {
        _logger.LogInformation("Subscribing to list status updates");

        // List status updates follow the same pattern. With no completion callback, the caller
        // learns that the stream has ended only through the log.
        return _service.SubscribeListStatus()
            .Subscribe(
                onNext: onStatus,
                onError: ex =>
                {
                    _logger.LogError(ex, "Error in list status subscription");
                    onError?.Invoke(ex);
                },
                onCompleted: () => _logger.LogInformation("List status subscription completed"));
    }
}
