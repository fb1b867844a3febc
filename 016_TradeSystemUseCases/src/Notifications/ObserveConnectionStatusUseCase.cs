/*
 * Watches the notifier's connection status stream and drops repeated Reconnecting notices for each
 * service before passing updates on. Execute subscribes at once and wraps delivery in logging
 * callbacks. GetStatusStream instead returns a stream that subscribes only when an observer
 * arrives. Both run every event through ShouldNotify, and the filter records states in one
 * dictionary per instance. A state recorded through one subscription is therefore seen by the
 * filter of every other subscription.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using TradeSystem.Abstractions.Notifications;
using Microsoft.Extensions.Logging;

namespace TradeSystem.UseCases.Notifications;

/// <summary>
/// 监听连接状态变化用例.
/// </summary>
public sealed class ObserveConnectionStatusUseCase
{
    private readonly IConnectionStatusNotifier _statusNotifier;
    private readonly ILogger<ObserveConnectionStatusUseCase> _logger;
    /// <summary>
    /// Maps ServiceName to the last state that passed the filter. Dropped notices leave the entry
    /// unchanged.
    /// </summary>
    private readonly Dictionary<string, ConnectionState> _lastStates;
    /// <summary>
    /// Serialises ShouldNotify, because several subscriptions can run the filter against the shared
    /// dictionary.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// 创建状态观察用例.
    /// </summary>
    /// <param name="statusNotifier">连接状态通知器.</param>
    /// <param name="logger">日志器.</param>
    public ObserveConnectionStatusUseCase(
        IConnectionStatusNotifier statusNotifier,
        ILogger<ObserveConnectionStatusUseCase> logger)
    {
        _statusNotifier = statusNotifier;
        _logger = logger;
        _lastStates = new Dictionary<string, ConnectionState>();
    }

    /// <summary>
    /// 开始监听.
    /// </summary>
    /// <param name="onStatusChanged">状态变化回调.</param>
    /// <param name="onError">错误回调.</param>
    /// <param name="onCompleted">完成回调.</param>
    /// <returns>订阅句柄.</returns>
    public IDisposable Execute(
        Action<ConnectionStatusInfo> onStatusChanged,
        Action<Exception>? onError = null,
        Action? onCompleted = null)
    {
        _logger.LogInformation("开始监听连接状态变化");

        // Events are filtered before the log entry and the callback, so dropped notices reach
        // neither.
        var subscription = _statusNotifier.StatusChanges
            .Where(info => ShouldNotify(info))
            .Subscribe(
                info =>
                {
                    _logger.LogInformation(
                        "连接状态变化: 服务={ServiceName}, 状态={State}",
                        info.ServiceName, info.State);
                    onStatusChanged(info);
                },
                error =>
                {
                    _logger.LogError(error, "连接状态监听出错");
                    onError?.Invoke(error);
                },
                () =>
                {
                    _logger.LogInformation("连接状态监听完成");
                    onCompleted?.Invoke();
                });

        // The wrapper logs the cancellation, then disposes the notifier subscription, which stops
        // further callbacks.
        return Disposable.Create(() =>
        {
            _logger.LogInformation("取消连接状态监听");
            subscription.Dispose();
        });
    }

    /// <summary>
    /// 获取状态流.
    /// </summary>
    /// <returns>连接状态可观察序列.</returns>
    public IObservable<ConnectionStatusInfo> GetStatusStream()
    {
        // Observable.Create runs this body once per subscriber, so each subscriber gets its own
        // notifier subscription while all of them share _lastStates.
        return Observable.Create<ConnectionStatusInfo>(observer =>
        {
            _logger.LogInformation("获取连接状态流");

            var subscription = _statusNotifier.StatusChanges
                .Where(info => ShouldNotify(info))
                .Subscribe(observer);

            return Disposable.Create(() =>
            {
                _logger.LogInformation("取消状态流订阅");
                subscription.Dispose();
            });
        });
    }

    private bool ShouldNotify(ConnectionStatusInfo info)
    {
        lock (_lock)
        {
            // For a service not seen before, lastState keeps the enum's default value.
            _lastStates.TryGetValue(info.ServiceName, out var lastState);

            // Example: service A sends Reconnecting with attempt 1, then with attempt 2. Attempt 1
            // passes because it is not above 1, and it records Reconnecting. Attempt 2 finds
            // Reconnecting recorded and 2 > 1, so it is dropped. Any other state passes and
            // replaces the record.
            if (info.State == ConnectionState.Reconnecting &&
                lastState == ConnectionState.Reconnecting &&
                info.ReconnectAttempt > 1)
            {
                _logger.LogDebug(
                    "跳过重复的 Reconnecting 状态通知: 服务={ServiceName}, 尝试次数={Attempt}",
                    info.ServiceName, info.ReconnectAttempt);
                return false;
            }

            _lastStates[info.ServiceName] = info.State;
            return true;
        }
    }
}
