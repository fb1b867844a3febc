/*
 * Connects a caller to live position updates for one instrument, through a position stream service
 * that the factory picks by exchange and market type. Execute checks support, subscribes at once
 * and routes each update, error and completion through logging to the given callbacks. It returns
 * null when the instrument is unsupported or no service is found. GetPositionStream checks support
 * immediately but looks up the service only when an observer subscribes, and then forwards events
 * without logging them.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using Microsoft.Extensions.Logging;

namespace TradeSystem.UseCases.PositionStream;

/// <summary>
/// 订阅仓位更新用例.
/// </summary>
public sealed class SubscribeToPositionUseCase
{
    private readonly IPositionStreamServiceFactory _serviceFactory;
    private readonly ILogger<SubscribeToPositionUseCase> _logger;

    /// <summary>
    /// 创建订阅仓位用例.
    /// </summary>
    /// <param name="serviceFactory">仓位推送服务工厂.</param>
    /// <param name="logger">日志器.</param>
    public SubscribeToPositionUseCase(
        IPositionStreamServiceFactory serviceFactory,
        ILogger<SubscribeToPositionUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _logger = logger;
    }

    /// <summary>
    /// 检查指定合约是否支持仓位推送.
    /// </summary>
    /// <param name="instrument">合约.</param>
    /// <returns>是否支持.</returns>
    public bool SupportsPositions(Instrument instrument)
    {
        // Support depends only on exchange and market type, so the symbol plays no part in this
        // check.
        return _serviceFactory.SupportsPositions(instrument.ExchangeId, instrument.MarketType);
    }

    /// <summary>
    /// 执行订阅.
    /// </summary>
    /// <param name="instrument">合约.</param>
    /// <param name="sessionId">会话标识.</param>
    /// <param name="onPosition">仓位回调.</param>
    /// <param name="onError">错误回调.</param>
    /// <param name="onCompleted">完成回调.</param>
    /// <returns>订阅句柄.</returns>
    public IDisposable? Execute(
        Instrument instrument,
        string sessionId,
        Action<IPosition> onPosition,
        Action<Exception>? onError = null,
        Action? onCompleted = null)
    {
        // Unsupported instruments return null after only a debug log. A supported pair that has no
        // service gets a warning further down.
        if (!SupportsPositions(instrument))
        {
            _logger.LogDebug(
                "合约不支持仓位推送: 会话={SessionId}, 合约={DisplayName}",
                sessionId,
                instrument.DisplayName);
            // The handle is null rather than an empty disposable, so callers must check it before
            // disposing.
            return null;
        }

        _logger.LogInformation(
            "订阅仓位: 会话={SessionId}, 合约={DisplayName}",
            sessionId,
            instrument.DisplayName);

        // Passing SupportsPositions does not rule out a null service here, and that case also
        // returns null.
        var service = _serviceFactory.GetService(instrument.ExchangeId, instrument.MarketType);
        if (service == null)
        {
            _logger.LogWarning(
                "未找到仓位推送服务: 会话={SessionId}, 合约={DisplayName}",
                sessionId,
                instrument.DisplayName);
            return null;
        }

        // Each update is logged at debug level with PositionAmt and UnrealizedProfit before it is
        // handed to onPosition.
        var subscription = service.SubscribePosition(instrument)
            .Subscribe(
                position =>
                {
                    _logger.LogDebug(
                        "收到仓位更新: 会话={SessionId}, 合约={DisplayName}, 数量={Quantity}, 未实现盈亏={UnrealizedPnl}",
                        sessionId,
                        instrument.DisplayName,
                        position.PositionAmt,
                        position.UnrealizedProfit);
                    onPosition(position);
                },
                error =>
                {
                    _logger.LogError(error,
                        "仓位流出错: 会话={SessionId}, 合约={DisplayName}",
                        sessionId,
                        instrument.DisplayName);
                    onError?.Invoke(error);
                },
                () =>
                {
                    _logger.LogInformation(
                        "仓位流完成: 会话={SessionId}, 合约={DisplayName}",
                        sessionId,
                        instrument.DisplayName);
                    onCompleted?.Invoke();
                });

        // Disposable.Create runs its action at most once, so disposing the handle repeatedly logs
        // and unsubscribes only once.
        return Disposable.Create(() =>
        {
            _logger.LogInformation(
                "取消仓位订阅: 会话={SessionId}, 合约={DisplayName}",
                sessionId,
                instrument.DisplayName);
            subscription.Dispose();
        });
    }

    /// <summary>
    /// 获取仓位流.
    /// </summary>
    /// <param name="instrument">合约.</param>
    /// <param name="sessionId">会话标识.</param>
    /// <returns>仓位可观察序列.</returns>
    public IObservable<IPosition>? GetPositionStream(Instrument instrument, string sessionId)
    {
        // Null here means unsupported. A supported instrument always gets an observable, even if
        // no service turns up later.
        if (!SupportsPositions(instrument))
            return null;

        return Observable.Create<IPosition>(observer =>
        {
            _logger.LogInformation(
                "获取仓位流: 会话={SessionId}, 合约={DisplayName}",
                sessionId,
                instrument.DisplayName);

            // The lookup runs each time an observer subscribes, not when the stream is created.
            var service = _serviceFactory.GetService(instrument.ExchangeId, instrument.MarketType);
            if (service == null)
            {
                // With no service, the subscriber completes at once with no items and no error,
                // unlike Execute, which returns null.
                observer.OnCompleted();
                return Disposable.Empty;
            }

            // Subscribing the observer directly forwards items, errors and completion unchanged,
            // without the logging that Execute adds.
            var subscription = service.SubscribePosition(instrument).Subscribe(observer);

            return Disposable.Create(() =>
            {
                _logger.LogInformation(
                    "取消仓位流订阅: 会话={SessionId}, 合约={DisplayName}",
                    sessionId,
                    instrument.DisplayName);
                subscription.Dispose();
            });
        });
    }
}
