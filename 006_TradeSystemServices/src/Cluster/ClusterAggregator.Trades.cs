using Microsoft.Extensions.Logging;
using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Cluster;

/// <summary>
/// Start, seeding, trade intake and cluster emission of <see cref="ClusterAggregator"/>
/// (minute-based; <see cref="ClusterSecondsAggregator"/> does the same per seconds).
/// </summary>
internal sealed partial class ClusterAggregator
{
    private static readonly TimeSpan IntervalCheckPeriod = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Opens the current interval, subscribes to the trade stream and starts the interval timer.
    /// A second call while started does nothing.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_isStarted || _isDisposed)
            {
                return;
            }

            _isStarted = true;
            StartNewInterval();
            _subscription = _tradeStream.Subscribe(trade =>
            {
                OnTradeReceived(trade);
                CheckAndCompleteOldIntervals();
            });
            _intervalTimer = new System.Threading.Timer(OnIntervalCheck, null, IntervalCheckPeriod, IntervalCheckPeriod);
            _logger?.LogDebug("ClusterAggregator started: {Symbol} {Interval}m, bucket {Bucket}",
                _symbol, _intervalMinutes, _bucketSize);
        }
    }

    /// <summary>
    /// Seeds the current interval with existing cluster levels (for example from REST or
    /// persistence); later trades accumulate on top of them.
    /// </summary>
    public void SeedCurrentInterval(IReadOnlyList<ClusterLevel> levels, Price? openPrice, Price? closePrice)
    {
        lock (_lock)
        {
            // Seeding works only after the aggregator has started and an interval exists;
            // otherwise the restored levels are silently dropped.
            if (!_isStarted || _currentInterval == null)
            {
                return;
            }

            foreach (var level in levels)
            {
                var bucketedPrice = BucketPrice(level.Price.Value);

                if (!_currentLevels.TryGetValue(bucketedPrice, out var volumes))
                {
                    volumes = (0m, 0m);
                }

                volumes.buy += level.BuyVolume.Value;
                volumes.sell += level.SellVolume.Value;
                _currentLevels[bucketedPrice] = volumes;
            }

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

    /// <summary>
    /// Every trade goes into the current interval; its own timestamp is never checked against the
    /// interval bounds.
    /// </summary>
    private void OnTradeReceived(Trade trade)
    {
        lock (_lock)
        {
            var bucketedPrice = BucketPrice(trade.Price.Value);
            var tradeAmount = trade.Quantity.Value;

            if (_openPrice == null)
            {
                _openPrice = trade.Price.Value;
            }
            _closePrice = trade.Price.Value;

            if (!_currentLevels.TryGetValue(bucketedPrice, out var volumes))
            {
                volumes = (0m, 0m);
            }

            // Trade.Side is the aggressor side: Buy adds to BuyVolume, Sell to SellVolume.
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

    private void FillInMissingPriceLevels()
    {
        if (_bucketSize <= 0 || _currentLevels.Count == 0) return;

        var minPrice = _currentLevels.Keys.Min();
        var maxPrice = _currentLevels.Keys.Max();

        // Fill in all intermediate price buckets with zeros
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
        // An interval with no trades emits nothing.
        if (_currentInterval == null || _currentLevels.Count == 0)
        {
            return;
        }

        if (includeCompleteRange)
        {
            FillInMissingPriceLevels();
        }

        var levels = new List<ClusterLevel>(_currentLevels.Count);
        foreach (var kvp in _currentLevels)
        {
            levels.Add(new ClusterLevel(
                new Price(kvp.Key),
                new Quantity(kvp.Value.buy),
                new Quantity(kvp.Value.sell)));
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

        _clusterSubject.OnNext(clusterData);
    }

    private void CheckAndCompleteOldIntervals()
    {
        lock (_lock)
        {
            // Emits the expired interval when a trade arrives after its end; the timer starts the
            // next interval.
            if (_currentInterval != null && _currentLevels.Count > 0)
            {
                if (DateTimeOffset.Now >= _currentInterval.Value.End)
                {
                    EmitCluster(includeCompleteRange: true);
                }
            }
        }
    }
}
