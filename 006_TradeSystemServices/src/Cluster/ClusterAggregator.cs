/*
 * Minute-based live cluster aggregation. For the current time window it keeps buy and sell volume
 * per price bucket, plus the first and last trade price, and publishes finished clusters through
 * ClusterStream. A thread-pool timer calls OnIntervalCheck. Once the wall clock passes the window
 * end, that callback emits the cluster with gaps filled and opens the next window. Stop emits
 * whatever is pending, and Dispose stops before completing the stream. Monitor locks are
 * reentrant, so Dispose can call Stop while already holding _lock.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Cluster;
using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Cluster;

/// <summary>
/// Aggregates trade data into volume delta clusters based on time and price intervals.
/// </summary>
internal sealed partial class ClusterAggregator : IClusterAggregator
{
    /// <summary>
    /// Guards the interval state touched by Stop, Dispose and OnIntervalCheck, which can run on
    /// different threads.
    /// </summary>
    private readonly object _lock = new();
    private readonly Symbol _symbol;
    private readonly IObservable<Trade> _tradeStream;
    private readonly int _intervalMinutes;
    private readonly decimal _tickSize;
    private readonly int _priceStepMultiplier;
    private readonly decimal _bucketSize; // tickSize * priceStepMultiplier
    private readonly ILogger<ClusterAggregator>? _logger;
    private readonly Subject<ClusterData> _clusterSubject = new();
    
    /// <summary>
    /// Keyed by bucketed price; the sorted order means levels are enumerated from lowest to highest
    /// price.
    /// </summary>
    private SortedDictionary<decimal, (decimal buy, decimal sell)> _currentLevels = new();
    private ClusterTimeInterval? _currentInterval;
    private System.Threading.Timer? _intervalTimer;
    private IDisposable? _subscription;
    private bool _isStarted;
    private bool _isDisposed;
    private decimal? _openPrice;
    private decimal? _closePrice;

    public IObservable<ClusterData> ClusterStream => _clusterSubject;

    public ClusterAggregator(
        Symbol symbol,
        IObservable<Trade> tradeStream,
        int intervalMinutes,
        decimal tickSize,
        int priceStepMultiplier,
        ILogger<ClusterAggregator>? logger = null)
    {
        _symbol = symbol;
        _tradeStream = tradeStream;
        _intervalMinutes = intervalMinutes;
        _tickSize = tickSize;
        // A multiplier below 1 is raised to 1, so with a positive tickSize the bucket is at least
        // one tick wide.
        _priceStepMultiplier = Math.Max(1, priceStepMultiplier);
        _bucketSize = tickSize * _priceStepMultiplier;
        _logger = logger;
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_isStarted)
            {
                return;
            }

            _isStarted = false;
            // Timer and subscription are released before the final emit. A timer callback already
            // waiting on the lock then sees _isStarted false and returns without opening a new
            // window.
            _intervalTimer?.Dispose();
            _intervalTimer = null;
            _subscription?.Dispose();
            _subscription = null;

            // Complete the last interval if it has data
            if (_currentInterval != null && _currentLevels.Count > 0)
            {
                EmitCluster(includeCompleteRange: true);
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            Stop();
            _clusterSubject.OnCompleted();
            _clusterSubject.Dispose();
        }
    }

    /// <summary>
    /// Example: tick 0.25 and multiplier 2 give a bucket of 0.5. Price 100.26 becomes 200.52,
    /// rounds to 201 and maps to 100.5. The exact midpoint 100.25 (200.5) also rounds away from
    /// zero to 100.5. A non-positive bucket leaves prices unbucketed.
    /// </summary>
    private decimal BucketPrice(decimal price)
    {
        if (_bucketSize <= 0)
        {
            return price;
        }

        // Round to nearest bucket
        return Math.Round(price / _bucketSize, MidpointRounding.AwayFromZero) * _bucketSize;
    }

    private void StartNewInterval(DateTimeOffset? startTime = null)
    {
        // Without a start time, the window is taken from the current local clock rather than from
        // any trade timestamp.
        var startTimeValue = startTime ?? DateTimeOffset.Now;
        var intervalStart = GetIntervalStart(startTimeValue);
        var intervalEnd = intervalStart.AddMinutes(_intervalMinutes);
        _currentInterval = new ClusterTimeInterval(intervalStart, intervalEnd);
        _currentLevels.Clear();
        _openPrice = null;
        _closePrice = null;
    }

    /// <summary>
    /// Floors local time to whole minutes, then to a multiple of _intervalMinutes counted from
    /// DateTime's zero. With 5 minutes, 10:07:42 becomes 10:05 and the window ends at 10:10. A zero
    /// _intervalMinutes would throw here; the factory rejects it.
    /// </summary>
    private DateTimeOffset GetIntervalStart(DateTimeOffset time)
    {
        var localTime = time.LocalDateTime;
        var ticks = localTime.Ticks / TimeSpan.TicksPerMinute;
        var intervalTicks = ticks / _intervalMinutes * _intervalMinutes;
        var start = new DateTime(intervalTicks * TimeSpan.TicksPerMinute, DateTimeKind.Local);
        return new DateTimeOffset(start);
    }

    private void OnIntervalCheck(object? state)
    {
        lock (_lock)
        {
            if (!_isStarted || _currentInterval == null)
            {
                return;
            }

            var now = DateTimeOffset.Now;
            // If several periods passed without a tick, the new window is computed from now, so
            // the skipped periods produce no clusters.
            if (now >= _currentInterval.Value.End)
            {
                // Emit current cluster and start new interval
                EmitCluster(includeCompleteRange: true);
                StartNewInterval();
            }
        }
    }
}
