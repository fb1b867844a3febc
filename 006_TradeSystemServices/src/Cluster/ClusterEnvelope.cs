using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Cluster;

/// <summary>
/// Fits a cluster's per-price rows to the bar that owns them. For a finished (inactive) cluster,
/// rows outside the kline's own high/low band (bucketed at the tick size) are dropped; for the
/// active cluster the window widens to cover every observed row. Every bucket in the window is
/// present (empty ones with zero volume), and the kline's high, low and volume ride the data.
/// </summary>
public static class ClusterEnvelope
{
    /// <summary>
    /// Hard ceiling on row buckets a single envelope may emit. When the window would be wider,
    /// the envelope falls back to the source rows unchanged, carrying only the kline's metadata.
    /// </summary>
    private const int MaxEnvelopeBuckets = 100_000;

    /// <summary>Reshapes <paramref name="source"/> onto the bucket grid of the kline's band and bounds the window.</summary>
    /// <param name="source">The cluster accumulated to date.</param>
    /// <param name="klineHigh">The bar's own high.</param>
    /// <param name="klineLow">The bar's own low.</param>
    /// <param name="klineVolume">The bar's own volume.</param>
    /// <param name="effectiveTickSize">The resolved tick size the cluster is bucketed at.</param>
    /// <param name="isActive">True when <paramref name="source"/> is the stream's current instance.</param>
    /// <returns>The reshaped cluster; falls back to the source rows with the kline's metadata when inputs can't form a valid window.</returns>
    public static ClusterData Apply(
        ClusterData source,
        decimal klineHigh,
        decimal klineLow,
        decimal klineVolume,
        decimal effectiveTickSize,
        bool isActive)
    {
        // Zero or negative kline values become null metadata instead of being carried as real
        // prices or volume.
        var logicalHigh = klineHigh > 0m ? new Price(klineHigh) : (Price?)null;
        var logicalLow = klineLow > 0m ? new Price(klineLow) : (Price?)null;
        var logicalVolume = klineVolume > 0m ? klineVolume : (decimal?)null;

        // A tick size of zero or less, a missing high or low, or an inverted band cannot form a
        // bucket grid, so the source rows pass through.
        if (effectiveTickSize <= 0m || klineHigh <= 0m || klineLow <= 0m || klineHigh < klineLow)
        {
            return Fallback(source, logicalHigh, logicalLow, logicalVolume);
        }

        // Both band edges are floored to the tick grid. For example, with tick 0.5, a low of 100.3
        // floors to 100.0 and a high of 101.9 floors to 101.5.
        var bandFloor = Math.Floor(klineLow / effectiveTickSize) * effectiveTickSize;
        var bandCeiling = Math.Floor(klineHigh / effectiveTickSize) * effectiveTickSize;

        var buckets = new SortedDictionary<decimal, (decimal Buy, decimal Sell)>();
        foreach (var level in source.Levels)
        {
            var bucket = level.Price.Value;
            // Only finished bars trim rows outside the band. For the active bar, the window grows
            // instead.
            if (!isActive && (bucket > bandCeiling || bucket < bandFloor))
            {
                continue;
            }

            // Rows that share the same price are summed, so duplicates collapse into one bucket.
            if (buckets.TryGetValue(bucket, out var existing))
            {
                buckets[bucket] = (existing.Buy + level.BuyVolume.Value, existing.Sell + level.SellVolume.Value);
            }
            else
            {
                buckets[bucket] = (level.BuyVolume.Value, level.SellVolume.Value);
            }
        }

        var windowLow = bandFloor;
        var windowHigh = bandCeiling;
        if (isActive && buckets.Count > 0)
        {
            var lowestObserved = buckets.Keys.Min();
            var highestObserved = buckets.Keys.Max();
            if (lowestObserved < windowLow)
            {
                windowLow = lowestObserved;
            }

            if (highestObserved > windowHigh)
            {
                windowHigh = highestObserved;
            }
        }

        // For example, a 0.01 tick across a 2,000 price range gives 200,000 buckets. That exceeds
        // the cap, so the source rows pass through unchanged.
        if ((windowHigh - windowLow) / effectiveTickSize > MaxEnvelopeBuckets)
        {
            return Fallback(source, logicalHigh, logicalLow, logicalVolume);
        }

        // The half-tick margin keeps decimal drift from skipping the top bucket, and Floor snaps
        // each step back onto the grid.
        for (var bucket = windowLow; bucket <= windowHigh + effectiveTickSize / 2m; bucket += effectiveTickSize)
        {
            var normalized = Math.Floor(bucket / effectiveTickSize) * effectiveTickSize;
            if (!buckets.ContainsKey(normalized))
            {
                buckets[normalized] = (0m, 0m);
            }
        }

        var levels = new List<ClusterLevel>(buckets.Count);
        foreach (var kvp in buckets)
        {
            levels.Add(new ClusterLevel(new Price(kvp.Key), new Quantity(kvp.Value.Buy), new Quantity(kvp.Value.Sell)));
        }

        return new ClusterData(
            source.Symbol,
            source.TimeInterval,
            levels,
            source.LastUpdateTime,
            source.OpenPrice,
            source.ClosePrice,
            logicalHigh,
            logicalLow,
            logicalVolume);
    }

    /// <summary>
    /// The levels are kept as given, so no trimming, merging or gap filling happens. Only the kline
    /// metadata is replaced.
    /// </summary>
    private static ClusterData Fallback(ClusterData source, Price? logicalHigh, Price? logicalLow, decimal? logicalVolume) =>
        new ClusterData(
            source.Symbol,
            source.TimeInterval,
            source.Levels,
            source.LastUpdateTime,
            source.OpenPrice,
            source.ClosePrice,
            logicalHigh,
            logicalLow,
            logicalVolume);
}
