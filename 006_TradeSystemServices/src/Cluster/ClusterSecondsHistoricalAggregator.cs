/*
 * Splits historical trades into fixed sub-minute time windows and builds, for each window, a price
 * ladder of buy and sell volume per rounded price. Aggregate reads the trades once and uses
 * GetIntervalForTime to notice when a trade leaves the current window. At that point one shared
 * dictionary of levels is turned into a ClusterData, with empty levels filled in, and then cleared
 * for the next window.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Cluster;

/// <summary>
/// Агрегатор исторических трейдов в секундные кластеры (интервалы меньше минуты).
/// </summary>
public sealed class ClusterSecondsHistoricalAggregator
{
    private readonly ILogger<ClusterSecondsHistoricalAggregator>? _logger;

    public ClusterSecondsHistoricalAggregator(ILoggerFactory? loggerFactory = null)
    {
        _logger = loggerFactory?.CreateLogger<ClusterSecondsHistoricalAggregator>();
    }

    /// <summary>
    /// Агрегирует исторические трейды в данные кластера за секундный интервал.
    /// </summary>
    /// <param name="trades">Исторические трейды.</param>
    /// <param name="symbol">Торговый инструмент.</param>
    /// <param name="intervalSeconds">Интервал в секундах (от 1 до 59).</param>
    /// <param name="tickSize">Шаг цены для округления.</param>
    /// <param name="priceStepMultiplier">Множитель шага.</param>
    /// <returns>Список кластеров с нормализованными границами интервалов.</returns>
    public IReadOnlyList<ClusterData> Aggregate(
        IReadOnlyList<Trade> trades,
        Symbol symbol,
        int intervalSeconds,
        decimal tickSize,
        int priceStepMultiplier)
    {
        // Only windows of 1 to 59 seconds are accepted.
        if (intervalSeconds <= 0 || intervalSeconds >= 60)
        {
            throw new ArgumentException("Интервал должен быть от 1 до 59 секунд для агрегации секундных свечей.", nameof(intervalSeconds));
        }

        if (trades.Count == 0)
        {
            return Array.Empty<ClusterData>();
        }

        // A multiplier of zero or less is treated as 1, so tickSize 0.01 with multiplier 5 gives a
        // 0.05 grid. A tick size of zero or less turns off both rounding and gap filling.
        var effectiveTickSize = tickSize * Math.Max(1, priceStepMultiplier);
        var result = new List<ClusterData>();
        // The dictionary is sorted by price, so levels come out in ascending price order. It is
        // reused for every window.
        var levels = new SortedDictionary<decimal, (decimal BuyQuantity, decimal SellQuantity)>();

        ClusterTimeInterval? currentInterval = null;
        decimal? candleHigh = null;
        decimal? candleLow = null;

        foreach (var trade in trades)
        {
            var interval = GetIntervalForTime(trade.TradeTime, intervalSeconds);
            decimal bucket;

            // Новый интервал — финализируем предыдущий
            if (currentInterval.HasValue && !currentInterval.Value.Equals(interval))
            {
                // Trades must arrive sorted by time. A window is closed as soon as a trade falls
                // into a different window, so unsorted input would emit the same window more than
                // once.
                var finished = CreateClusterData(symbol, currentInterval.Value, levels, candleHigh, candleLow, effectiveTickSize, fillGaps: true);
                result.Add(finished);
                // The dictionary is cleared only after CreateClusterData has copied it. By then it
                // also holds the gap levels added during that call, which must not carry into the
                // next window.
                levels.Clear();
                candleHigh = null;
                candleLow = null;
            }

            currentInterval = interval;

            bucket = RoundToTickSize(trade.Price.Value, effectiveTickSize);

            if (!candleHigh.HasValue)
            {
                candleHigh = trade.Price.Value;
            }

            candleLow = trade.Price.Value;

            // A missing bucket starts at zero. The tuple is a copy, so it has to be written back
            // below for the added volume to stay.
            if (!levels.TryGetValue(bucket, out var volumes))
            {
                volumes = (0m, 0m);
            }

            // Any side other than Buy counts as sell volume.
            if (trade.Side == TradeSide.Buy)
            {
                volumes.BuyQuantity += trade.Quantity.Value;
            }
            else
            {
                volumes.SellQuantity += trade.Quantity.Value;
            }

            levels[bucket] = volumes;
        }

        // Последний интервал
        if (currentInterval.HasValue && levels.Count > 0)
        {
            var finished = CreateClusterData(symbol, currentInterval.Value, levels, candleHigh, candleLow, effectiveTickSize, fillGaps: true);
            result.Add(finished);
        }

        _logger?.LogInformation(
            "Агрегировано {TradeCount} трейдов в {ClusterCount} секундных кластеров {Symbol} с интервалом {IntervalSeconds}с",
            trades.Count,
            result.Count,
            symbol.Value,
            intervalSeconds);

        return result;
    }

    private static ClusterTimeInterval GetIntervalForTime(DateTimeOffset time, int intervalSeconds)
    {
        var local = time.LocalDateTime;
        // The time is cut to whole local seconds and then down to a multiple of the interval. With
        // 15 s, 10:00:37.8 becomes 10:00:30 and the window ends at 10:00:45. Intervals that divide
        // 60 line up with minute boundaries, but others, such as 7, do not.
        var ticks = local.Ticks / TimeSpan.TicksPerSecond / intervalSeconds * intervalSeconds;
        var start = new DateTime(ticks * TimeSpan.TicksPerSecond, DateTimeKind.Local);
        var startOffset = new DateTimeOffset(start);
        var endOffset = startOffset.AddSeconds(intervalSeconds);

        return new ClusterTimeInterval(startOffset, endOffset);
    }

    private static decimal RoundToTickSize(decimal price, decimal tickSize)
    {
        if (tickSize <= 0)
        {
            return price;
        }

        // Halves round away from zero. For example, 100.37 / 0.05 = 2007.4, which rounds to 2007
        // and gives 100.35.
        return Math.Round(price / tickSize, MidpointRounding.AwayFromZero) * tickSize;
    }

    private static void FillPriceGaps(SortedDictionary<decimal, (decimal BuyQuantity, decimal SellQuantity)> levels, decimal tickSize)
    {
        if (tickSize <= 0 || levels.Count == 0)
        {
            return;
        }

        var min = levels.Keys.Min();
        var max = levels.Keys.Max();
        var step = tickSize;

        // Adds a zero level at each grid step strictly between the lowest and highest price, and
        // only where none exists. With keys 100.00 and 100.15 on a 0.05 grid, it adds 100.05 and
        // 100.10.
        for (var price = min + step; price < max; price += step)
        {
            var roundedPrice = Math.Round(price / tickSize, MidpointRounding.AwayFromZero) * tickSize;

            if (!levels.ContainsKey(roundedPrice))
            {
                levels[roundedPrice] = (0m, 0m);
            }
        }
    }

    private static ClusterData CreateClusterData(
        Symbol symbol,
        ClusterTimeInterval interval,
        SortedDictionary<decimal, (decimal BuyQuantity, decimal SellQuantity)> levels,
        decimal? candleHigh,
        decimal? candleLow,
        decimal tickSize,
        bool fillGaps)
    {
        // Gap filling changes the caller's dictionary in place.
        if (fillGaps)
        {
            FillPriceGaps(levels, tickSize);
        }

        var clusterLevels = new List<ClusterLevel>(levels.Count);

        foreach (var level in levels)
        {
            clusterLevels.Add(new ClusterLevel(
                new Price(level.Key),
                new Quantity(level.Value.BuyQuantity),
                new Quantity(level.Value.SellQuantity)));
        }

        var high = candleHigh.HasValue ? new Price(candleHigh.Value) : (Price?)null;
        var low = candleLow.HasValue ? new Price(candleLow.Value) : (Price?)null;

        // The timestamp is the moment of aggregation, not a trade time.
        return new ClusterData(
            symbol,
            interval,
            clusterLevels,
            DateTimeOffset.Now,
            high,
            low);
    }
}
