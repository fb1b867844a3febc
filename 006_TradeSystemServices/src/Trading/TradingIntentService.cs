/*
 * Relays order intents and their execution results between publishers and subscribers through two
 * Rx subjects, one stream per direction. Publishers push through PublishIntent and
 * PublishExecutionResult, and consumers attach through the subscribe methods or the observable
 * properties. The latest intent is also cached under a lock so it can be read without subscribing.
 * After Dispose completes both streams, later publish and subscribe calls log a warning and do
 * nothing.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.Trading;

/// <summary>
/// 매매 의도 서비스 구현 (Rx.NET 기반)
/// CQRS 패턴: Intent 스트림(Command) + 실행 결과 스트림(Event) 분리.
/// </summary>
public sealed class TradingIntentService : ITradingIntentService
{
    /// <summary>
    /// A hot stream: a subscriber receives only intents published after it subscribes and nothing
    /// is replayed, so LastIntent is the only way to see an earlier intent.
    /// </summary>
    private readonly Subject<OrderIntent> _intentSubject = new();
    private readonly Subject<OrderExecutionResultWithIntent> _resultSubject = new();
    private readonly ILogger<TradingIntentService> _logger;
    /// <summary>
    /// Guards reads and writes of _lastIntent only; the subjects are used outside it.
    /// </summary>
    private readonly object _lock = new();
    private OrderIntent? _lastIntent;
    private bool _isDisposed;

    /// <summary>
    /// TradingIntentService 인스턴스를 초기화합니다.
    /// </summary>
    /// <param name="logger">로거</param>
    public TradingIntentService(ILogger<TradingIntentService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public IObservable<OrderIntent> IntentStream => _intentSubject.AsObservable();

    /// <inheritdoc />
    public IObservable<OrderExecutionResultWithIntent> ResultStream => _resultSubject.AsObservable();

    /// <inheritdoc />
    public OrderIntent? LastIntent
    {
        get
        {
            lock (_lock)
            {
                return _lastIntent;
            }
        }
    }

    /// <inheritdoc />
    public void PublishIntent(OrderIntent intent)
    {
        if (_isDisposed)
        {
            _logger.LogWarning("PublishIntent called but service is disposed");
            return;
        }

        lock (_lock)
        {
            // The cache is updated before subscribers are notified, so a handler that reads
            // LastIntent during OnNext sees this same intent.
            _lastIntent = intent;
        }

        _logger.LogDebug(
            "Intent published: {Side} {Quantity} {Symbol} @ {Price}",
            intent.Side,
            intent.Quantity.Value,
            intent.Instrument.Symbol.Value,
            intent.Price.Value);

        // Subject delivers synchronously, so every current handler runs on the caller's thread
        // before PublishIntent returns.
        _intentSubject.OnNext(intent);
    }

    /// <inheritdoc />
    public IDisposable Subscribe(Action<OrderIntent> onIntent)
    {
        if (_isDisposed)
        {
            _logger.LogWarning("Subscribe called but service is disposed, returning empty subscription");
            // A no-op handle lets callers dispose the result unconditionally, with no null check.
            return new EmptyDisposable();
        }

        return _intentSubject.Subscribe(onIntent);
    }

    /// <inheritdoc />
    public void PublishExecutionResult(OrderIntent intent, OrderExecutionResult result)
    {
        if (_isDisposed)
        {
            _logger.LogWarning("PublishExecutionResult called but service is disposed");
            return;
        }

        _logger.LogDebug(
            "Execution result published: {Symbol} Success={Success} Error={Error}",
            intent.Instrument.Symbol.Value,
            result.Success,
            result.ErrorMessage);

        // Pairing the result with its intent lets result subscribers correlate outcomes without
        // tracking pending intents themselves.
        _resultSubject.OnNext(new OrderExecutionResultWithIntent(intent, result));
    }

    /// <inheritdoc />
    public IDisposable SubscribeToResults(Action<OrderExecutionResultWithIntent> onResult)
    {
        if (_isDisposed)
        {
            _logger.LogWarning("SubscribeToResults called but service is disposed, returning empty subscription");
            return new EmptyDisposable();
        }

        return _resultSubject.Subscribe(onResult);
    }

    /// <inheritdoc />
    public void ClearLastIntent()
    {
        lock (_lock)
        {
            // Only the cache is reset; existing subscriptions and intents already delivered are
            // unaffected.
            _lastIntent = null;
        }

        _logger.LogDebug("Last intent cleared");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Makes repeated Dispose calls no-ops, so the subjects are not completed or disposed a
        // second time.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Completing before disposing lets current subscribers see each stream end; a disposed
        // subject could no longer deliver that signal.
        _intentSubject.OnCompleted();
        _intentSubject.Dispose();
        _resultSubject.OnCompleted();
        _resultSubject.Dispose();

        _logger.LogDebug("TradingIntentService disposed");
    }

    /// <summary>
    /// 빈 구독을 위한 Disposable
    /// </summary>
    private sealed class EmptyDisposable : IDisposable
    {
        /// <summary>
        /// Does nothing, since no subscription was made.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
