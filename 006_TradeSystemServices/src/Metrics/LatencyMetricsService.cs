/*
 * Keeps the latest published latency metric and pushes each one to subscribers of Metrics; the
 * lock guards only the stored value.
 */
using System.Reactive.Subjects;
using TradeSystem.Abstractions.Metrics;

namespace TradeSystem.Services.Metrics;

/// <summary>
/// Сервис метрик задержки: хранит последнюю метрику и рассылает каждую опубликованную подписчикам.
/// </summary>
public sealed class LatencyMetricsService : ILatencyMetricsService, IDisposable
{
    private readonly Subject<LatencyMetric> _metrics = new();
    private readonly object _lock = new();
    private LatencyMetric? _lastMetric;

    public IObservable<LatencyMetric> Metrics => _metrics;

    public LatencyMetric? LastMetric
    {
        get
        {
            lock (_lock)
            {
                return _lastMetric;
            }
        }
    }

    public void Publish(LatencyMetric metric)
    {
        lock (_lock)
        {
            _lastMetric = metric;
        }

        // OnNext runs after the lock is released, so subscriber code never runs while holding it.
        _metrics.OnNext(metric);
    }

    public void Dispose()
    {
        _metrics.OnCompleted();
        _metrics.Dispose();
    }
}
