/*
 * Live second-based cluster aggregation. Between Start and Stop, each incoming trade is added to
 * the current window's price buckets, and ClusterData is published on ClusterStream. Trades are
 * placed by arrival into whichever window is current, not by their timestamps. A 100 ms timer
 * closes a window once the wall clock passes its end, emitting it with empty buckets filled and
 * opening the next one. Each trade also triggers a check that emits an expired window without
 * opening a new one. SeedCurrentInterval can preload restored levels after Start, and OnNext is
 * always called while _lock is held.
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
/// Aggregates trade data into volume delta clusters based on time (seconds) and price intervals.
/// Used for second-based intervals (1s, 5s, 10s, 15s, 30s).
/// </summary>
internal sealed class ClusterSecondsAggregator : IClusterAggregator
{
    /// <summary>
    /// Monitor-based and reentrant, so Dispose can call Stop, and Stop can call EmitCluster, while
    /// the lock is already held.
    /// </summary>
    private readonly object _lock = new();
    private readonly Symbol _symbol;
    private readonly IObservable<Trade> _tradeStream;
    private readonly int _intervalSeconds;
    private readonly decimal _tickSize;
    private readonly int _priceStepMultiplier;
    private readonly decimal _bucketSize; // tickSize * priceStepMultiplier
    private readonly ILogger<ClusterSecondsAggregator>? _logger;
    private readonly Subject<ClusterData> _clusterSubject = new();
    
    /// <summary>
    /// Sorted ascending by bucketed price, which fixes the order of emitted levels.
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

    public ClusterSecondsAggregator(
        Symbol symbol,
        IObservable<Trade> tradeStream,
        int intervalSeconds,
        decimal tickSize,
        int priceStepMultiplier,
        ILogger<ClusterSecondsAggregator>? logger = null)
    {
        // Repeats the factory's range check, so direct construction is also limited to 1–59
        // seconds.
        if (intervalSeconds <= 0 || intervalSeconds >= 60)
        {
            throw new ArgumentException("Interval seconds must be between 1 and 59 for seconds aggregator", nameof(intervalSeconds));
        }

        _symbol = symbol;
        _tradeStream = tradeStream;
        _intervalSeconds = intervalSeconds;
        _tickSize = tickSize;
        // A multiplier below 1 becomes 1; the tick size itself is not checked here.
        _priceStepMultiplier = Math.Max(1, priceStepMultiplier);
        _bucketSize = tickSize * _priceStepMultiplier;
        _logger = logger;
    }

    /// <summary>
    /// Opens the current interval, subscribes to the trade stream and starts the interval timer.
    /// A second call while started does nothing.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            // A disposed aggregator cannot be restarted. A stopped one can, and it then begins
            // with a fresh window.
            if (_isStarted || _isDisposed)
            {
                return;
            }

            _isStarted = true;
            StartNewInterval();
            // OnTradeReceived and CheckAndCompleteOldIntervals each take the lock separately, so a
            // timer tick may run between them.
            _subscription = _tradeStream.Subscribe(trade =>
            {
                OnTradeReceived(trade);
                CheckAndCompleteOldIntervals();
            });
            // Checked several times per second so a one-second interval is closed promptly.
            _intervalTimer = new System.Threading.Timer(OnIntervalCheck, null, IntervalCheckPeriod, IntervalCheckPeriod);
        }
    }

    private static readonly TimeSpan IntervalCheckPeriod = TimeSpan.FromMilliseconds(100);

    public void Stop()
    {
        lock (_lock)
        {
            if (!_isStarted)
            {
                return;
            }

            // Clearing _isStarted first makes a timer callback already queued on the lock return
            // without acting.
            _isStarted = false;
            _intervalTimer?.Dispose();
            _intervalTimer = null;
            _subscription?.Dispose();
            _subscription = null;

            // Complete the last interval if it has data
            if (_currentInterval != null && _currentLevels.Count > 0)
            {
                // Flushes a partly filled window so its trades still reach subscribers on stop.
                EmitCluster(includeCompleteRange: true);
            }
        }
    }

    /// <summary>
    /// Seeds the current interval with existing cluster levels.
    /// Used during startup to restore pending cluster data from persistence.
    /// </summary>
    public void SeedCurrentInterval(IReadOnlyList<ClusterLevel> levels, Price? openPrice, Price? closePrice)
    {
        lock (_lock)
        {
            // Seeding is ignored before Start, because only Start creates the window the levels go
            // into.
            if (!_isStarted || _currentInterval == null)
            {
                return;
            }

            foreach (var level in levels)
            {
                var priceValue = level.Price.Value;
                // Restored prices are re-bucketed with the current bucket size, so levels from a
                // finer grid merge. With a bucket of 0.5, 100.1 and 100.2 both add to 100.0.
                var bucketedPrice = BucketPrice(priceValue);
                
                if (!_currentLevels.TryGetValue(bucketedPrice, out var volumes))
                {
                    volumes = (0m, 0m);
                }

                volumes.buy += level.BuyVolume.Value;
                volumes.sell += level.SellVolume.Value;
                _currentLevels[bucketedPrice] = volumes;
            }

            // Set open/close prices if provided
            if (openPrice.HasValue && _openPrice == null)
            {
                _openPrice = openPrice.Value.Value;
            }
            if (closePrice.HasValue)
            {
                _closePrice = closePrice.Value.Value;
            }

            // Emit the seeded cluster data
            EmitCluster();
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
            // Stop runs before OnCompleted so any pending cluster reaches subscribers before the
            // stream completes.
            Stop();
            _clusterSubject.OnCompleted();
            _clusterSubject.Dispose();
        }
    }

    private void OnTradeReceived(Trade trade)
    {
        lock (_lock)
        {
            // Volume goes into the current window whatever the trade's own time, so a late trade
            // counts toward the window open when it arrives.
            var bucketedPrice = BucketPrice(trade.Price.Value);
            var tradeAmount = trade.Quantity.Value;
            
            // Track open/close prices
            if (_openPrice == null)
            {
                _openPrice = trade.Price.Value;
            }
            _closePrice = trade.Price.Value;

            if (!_currentLevels.TryGetValue(bucketedPrice, out var volumes))
            {
                volumes = (0m, 0m);
            }

            // Note: Trade.Side is aggressor side (Buy = aggressive buyer, Sell = aggressive seller)
            // ClusterLevel.BuyVolume = volume from aggressive buyers
            // ClusterLevel.SellVolume = volume from aggressive sellers
            if (trade.Side == TradeSide.Buy)
            {
                volumes.buy += tradeAmount;
            }
            else
            {
                volumes.sell += tradeAmount;
            }

            _currentLevels[bucketedPrice] = volumes;
        }
    }

    private decimal BucketPrice(decimal price)
    {
        if (_bucketSize <= 0)
        {
            return price;
        }

        // Round to nearest bucket
        return Math.Round(price / _bucketSize, MidpointRounding.AwayFromZero) * _bucketSize;
    }

    /// <summary>
    /// Inserts zero-volume buckets strictly between the lowest and highest keys. Keys 100.0 and
    /// 101.5 with a bucket of 0.5 gain 100.5 and 101.0.
    /// </summary>
    private void FillInMissingPriceLevels()
    {
        if (_bucketSize <= 0 || _currentLevels.Count == 0) return;

        // Get the min and max price levels
        var minPrice = _currentLevels.Keys.Min();
        var maxPrice = _currentLevels.Keys.Max();

        // Fill in all intermediate price buckets with zeros
        // We need to ensure we fill all the way through the range
        var currentPrice = minPrice + _bucketSize;
        while (currentPrice < maxPrice)
        {
            var bucketedPrice = Math.Round(currentPrice / _bucketSize, MidpointRounding.AwayFromZero) * _bucketSize;
            if (!_currentLevels.ContainsKey(bucketedPrice))
            {
                _currentLevels[bucketedPrice] = (0m, 0m);
            }
            currentPrice += _bucketSize;
        }
    }

    private void EmitCluster(bool includeCompleteRange = false)
    {
        // Nothing is published for a window with no trades.
        if (_currentInterval == null || _currentLevels.Count == 0)
        {
            return;
        }

        // Fill in missing price levels if requested
        if (includeCompleteRange)
        {
            FillInMissingPriceLevels();
        }

        // Convert to immutable cluster data
        var levels = new List<ClusterLevel>(_currentLevels.Count);
        foreach (var kvp in _currentLevels)
        {
            var level = new ClusterLevel(
                new Price(kvp.Key),
                new Quantity(kvp.Value.buy),
                new Quantity(kvp.Value.sell));
            levels.Add(level);
        }

        Price? open = _openPrice.HasValue ? new Price(_openPrice.Value) : null;
        Price? close = _closePrice.HasValue ? new Price(_closePrice.Value) : null;

        var clusterData = new ClusterData(
            _symbol,
            _currentInterval.Value,
            levels,
            DateTimeOffset.Now,
            open,
            close);

        // Called under _lock, so a subscriber that blocks holds up both trade handling and timer
        // ticks.
        _clusterSubject.OnNext(clusterData);
    }

    private void StartNewInterval(DateTimeOffset? startTime = null)
    {
        // Defaults to the current local clock rather than any trade time.
        var startTimeValue = startTime ?? DateTimeOffset.Now;
        var intervalStart = GetIntervalStart(startTimeValue);
        var intervalEnd = intervalStart.AddSeconds(_intervalSeconds);
        _currentInterval = new ClusterTimeInterval(intervalStart, intervalEnd);
        _currentLevels.Clear();
        _openPrice = null;
        _closePrice = null;
    }

    /// <summary>
    /// Floors local time to whole seconds, then to a multiple of _intervalSeconds. With 15 s,
    /// 10:07:42.3 gives 10:07:30–10:07:45. For divisors of 60 such as 1, 5, 10, 15 and 30, the
    /// windows line up with clock minutes.
    /// </summary>
    private DateTimeOffset GetIntervalStart(DateTimeOffset time)
    {
        var localTime = time.LocalDateTime;
        var ticks = localTime.Ticks / TimeSpan.TicksPerSecond;
        var intervalTicks = (ticks / _intervalSeconds) * _intervalSeconds;
        var start = new DateTime(intervalTicks * TimeSpan.TicksPerSecond, DateTimeKind.Local);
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
            // If several windows passed without a tick, the next one is computed from now, so the
            // skipped windows produce no clusters.
            if (now >= _currentInterval.Value.End)
            {
                // Emit current cluster and start new interval
                EmitCluster(includeCompleteRange: true);
                StartNewInterval();
            }
        }
    }

    private void CheckAndCompleteOldIntervals()
    {
        lock (_lock)
        {
            // Check for interval completion when trades are received
            if (_currentInterval != null && _currentLevels.Count > 0)
            {
                var now = DateTimeOffset.Now;
                if (now >= _currentInterval.Value.End)
                {
                    EmitCluster(includeCompleteRange: true);
                }
            }
        }
    }
}
