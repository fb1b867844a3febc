/*
 * Batch counterpart of the live aggregators: turns a list of past trades into completed clusters
 * in one pass, grouping by each trade's own timestamp rather than the wall clock. Aggregate walks
 * the trades in order and keeps one running set of price-bucket volumes plus open and close. It
 * flushes a gap-filled ClusterData whenever a trade falls into a different minute window, and once
 * more at the end. Second-based requests are passed to a ClusterSecondsHistoricalAggregator built
 * with the same logger factory.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Cluster;
using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Cluster;

/// <summary>
/// Aggregates historical trades into cluster data with time and price bucketing.
/// Shared implementation used by both backend downsampling and frontend data provider.
/// </summary>
public sealed class ClusterHistoricalAggregator : IClusterHistoricalAggregator
{
    private readonly ILogger<ClusterHistoricalAggregator>? _logger;
    private readonly ClusterSecondsHistoricalAggregator _secondsAggregator;

    /// <summary>
    /// Initializes a new instance of <see cref="ClusterHistoricalAggregator"/>.
    /// </summary>
    /// <param name="loggerFactory">Optional logger factory.</param>
    public ClusterHistoricalAggregator(ILoggerFactory? loggerFactory = null)
    {
        _logger = loggerFactory?.CreateLogger<ClusterHistoricalAggregator>();
        _secondsAggregator = new ClusterSecondsHistoricalAggregator(loggerFactory);
    }

    /// <inheritdoc />
    public IReadOnlyList<ClusterData> AggregateSeconds(
        IReadOnlyList<Trade> trades,
        Symbol symbol,
        int intervalSeconds,
        decimal tickSize,
        int priceStepMultiplier)
    {
        // Delegates entirely; this class does no argument checks of its own on the seconds path.
        return _secondsAggregator.Aggregate(trades, symbol, intervalSeconds, tickSize, priceStepMultiplier);
    }

    /// <inheritdoc />
    public IReadOnlyList<ClusterData> Aggregate(
        IReadOnlyList<Trade> trades,
        Symbol symbol,
        int intervalMinutes,
        decimal tickSize,
        int priceStepMultiplier)
    {
        // An empty list yields an empty array and logs nothing.
        if (trades.Count == 0)
        {
            return Array.Empty<ClusterData>();
        }

        // Same bucket rule as the live aggregators: the multiplier is clamped to 1, so tick 0.25
        // with multiplier 0 gives a bucket of 0.25.
        var bucketSize = tickSize * Math.Max(1, priceStepMultiplier);
        var result = new List<ClusterData>();
        // Reused across intervals and cleared after each flush. CreateClusterData copies its
        // entries into new ClusterLevel objects first, so clearing does not change clusters
        // already added to result.
        var currentLevels = new SortedDictionary<decimal, (decimal buy, decimal sell)>();
        ClusterTimeInterval? currentInterval = null;
        decimal? openPrice = null;
        decimal? closePrice = null;

        foreach (var trade in trades)
        {
            var tradeInterval = GetClusterInterval(trade.TradeTime, intervalMinutes);

            // Check if we need a new interval
            if (currentInterval != null && !currentInterval.Equals(tradeInterval))
            {
                var finalCluster = CreateClusterData(symbol, currentInterval.Value, currentLevels, openPrice, closePrice, bucketSize, includeCompleteRange: true);
                result.Add(finalCluster);
                LogClusterData(symbol, currentInterval.Value, finalCluster);
                
                currentLevels.Clear();
                openPrice = null;
                closePrice = null;
            }

            // Start new interval if needed
            currentInterval = tradeInterval;

            // Bucket the trade price
            var bucketedPrice = BucketPrice(trade.Price.Value, bucketSize);

            // Track open/close prices
            if (openPrice == null)
            {
                // Open is the raw price of the window's first trade, not its bucketed price; close
                // is overwritten by each later trade.
                openPrice = trade.Price.Value;
            }
            closePrice = trade.Price.Value;

            // Update cluster levels with bucketed price
            if (!currentLevels.TryGetValue(bucketedPrice, out var volumes))
            {
                volumes = (0, 0);
            }

            // Any side other than Buy is counted as sell volume.
            if (trade.Side == TradeSide.Buy)
            {
                volumes.buy += trade.Quantity.Value;
            }
            else
            {
                volumes.sell += trade.Quantity.Value;
            }

            currentLevels[bucketedPrice] = volumes;
        }

        // Don't forget the last interval
        if (currentInterval != null && currentLevels.Count > 0)
        {
            var finalCluster = CreateClusterData(symbol, currentInterval.Value, currentLevels, openPrice, closePrice, bucketSize, includeCompleteRange: true);
            result.Add(finalCluster);
            LogClusterData(symbol, currentInterval.Value, finalCluster);
        }

        _logger?.LogInformation("Aggregated {SourceCount} trades into {ClusterCount} clusters for {Symbol} at {IntervalMinutes}m interval",
            trades.Count, result.Count, symbol.Value, intervalMinutes);

        return result;
    }

    /// <summary>
    /// Skips all formatting work unless debug logging is enabled.
    /// </summary>
    private void LogClusterData(Symbol symbol, ClusterTimeInterval interval, ClusterData cluster)
    {
        if (_logger == null || !_logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        // Log non-zero levels only (to reduce noise)
        var nonZeroLevels = cluster.Levels.Where(l => l.TotalVolume > 0).ToList();
        var levelDetails = string.Join(", ", nonZeroLevels.Select(l => $"{l.Price.Value}(B:{l.BuyVolume.Value},S:{l.SellVolume.Value}"));
        var totalVolume = cluster.Levels.Sum(l => l.TotalVolume);

        _logger.LogDebug("CLUSTER AGGREGATED | Symbol: {Symbol} | Interval: {Start:HH:mm:ss} - {End:HH:mm:ss} | Non-zero Levels: {LevelCount} | Total Volume: {TotalVolume} | Details: [{LevelDetails}]",
            symbol.Value, interval.Start, interval.End, nonZeroLevels.Count, totalVolume, levelDetails);
    }

    /// <summary>
    /// Same flooring as the live minute aggregator, but static and returning both ends: with 5
    /// minutes, 10:07:42 maps to 10:05–10:10. The trade offset is converted to the machine's local
    /// time first, so boundaries follow the server's time zone.
    /// </summary>
    private static ClusterTimeInterval GetClusterInterval(DateTimeOffset time, int intervalMinutes)
    {
        var localTime = time.LocalDateTime;
        var ticks = localTime.Ticks / TimeSpan.TicksPerMinute;
        var intervalTicks = ticks / intervalMinutes * intervalMinutes;
        var start = new DateTime(intervalTicks * TimeSpan.TicksPerMinute, DateTimeKind.Local);
        var startOffset = new DateTimeOffset(start);
        var endOffset = startOffset.AddMinutes(intervalMinutes);
        return new ClusterTimeInterval(startOffset, endOffset);
    }

    /// <summary>
    /// Example: a bucket of 0.5 turns both 100.26 and 100.74 into 100.5. A non-positive bucket
    /// returns the price unchanged.
    /// </summary>
    private static decimal BucketPrice(decimal price, decimal bucketSize)
    {
        if (bucketSize <= 0)
        {
            return price;
        }

        // Round to nearest bucket
        return Math.Round(price / bucketSize, MidpointRounding.AwayFromZero) * bucketSize;
    }

    /// <summary>
    /// Mutates the dictionary passed in. Example: keys 100.0 and 101.5 with a bucket of 0.5 gain
    /// 100.5 and 101.0 at zero volume, while the min and max keys are left as they are. Each step
    /// is re-rounded so the added keys land on the same grid as BucketPrice output.
    /// </summary>
    private static void FillInMissingPriceLevels(SortedDictionary<decimal, (decimal, decimal)> levels, decimal bucketSize)
    {
        if (bucketSize <= 0 || levels.Count == 0) return;

        // Get the min and max price levels
        var minPrice = levels.Keys.Min();
        var maxPrice = levels.Keys.Max();

        // Fill in all intermediate price buckets with zeros
        // We need to ensure we fill all the way through the range
        var currentPrice = minPrice + bucketSize;
        while (currentPrice < maxPrice)
        {
            var bucketedPrice = Math.Round(currentPrice / bucketSize, MidpointRounding.AwayFromZero) * bucketSize;
            if (!levels.ContainsKey(bucketedPrice))
            {
                levels[bucketedPrice] = (0m, 0m);
            }
            currentPrice += bucketSize;
        }
    }

    private static ClusterData CreateClusterData(Symbol symbol, ClusterTimeInterval interval, SortedDictionary<decimal, (decimal buy, decimal sell)> levels, decimal? openPrice, decimal? closePrice, decimal bucketSize, bool includeCompleteRange = false)
    {
        // Fill in missing price levels if requested
        if (includeCompleteRange)
        {
            FillInMissingPriceLevels(levels, bucketSize);
        }

        var clusterLevels = new List<ClusterLevel>(levels.Count);
        foreach (var kvp in levels)
        {
            var level = new ClusterLevel(
                new Price(kvp.Key),
                new Quantity(kvp.Value.buy),
                new Quantity(kvp.Value.sell));
            clusterLevels.Add(level);
        }

        // For clusters built by Aggregate both prices are set, because a flush only follows at
        // least one trade.
        Price? open = openPrice.HasValue ? new Price(openPrice.Value) : null;
        Price? close = closePrice.HasValue ? new Price(closePrice.Value) : null;

        // The creation time passed is the current clock at build time, not the interval end.
        return new ClusterData(
            symbol,
            interval,
            clusterLevels,
            DateTimeOffset.Now,
            open,
            close);
    }
}
