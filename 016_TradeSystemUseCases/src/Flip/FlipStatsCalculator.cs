/*
 * Groups signals by display symbol and follower exchange, case-insensitively, and folds each group
 * through an Accumulator. Each accumulator then becomes one FlipInstrumentStats row. The time
 * windows are measured against the nowUtc passed in, so the same history gives different window
 * counts at different times.
 */
using TradeSystem.Core.Flip;

namespace TradeSystem.UseCases.Flip;

/// <summary>
/// Aggregates the signal history into per-(symbol, follower exchange) statistics:
/// counts per horizon, average and maximum deviation, average lag and transfer rate.
/// </summary>
public static class FlipStatsCalculator
{
    public static IReadOnlyList<FlipInstrumentStats> Calculate(IReadOnlyList<FlipSignal> history, DateTime nowUtc)
    {
        Dictionary<string, Accumulator> accumulators = new Dictionary<string, Accumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (FlipSignal signal in history)
        {
            // Example key: "BTCUSDT,OKX". A differently cased "btcusdt,okx" falls into the same
            // group.
            string key = signal.Pair.DisplaySymbol + "," + signal.Pair.Follower.ExchangeId;
            if (!accumulators.TryGetValue(key, out Accumulator? accumulator))
            {
                accumulator = new Accumulator(signal.Pair.DisplaySymbol, signal.Pair.Follower.ExchangeId);
                accumulators[key] = accumulator;
            }
            accumulator.Add(signal, nowUtc);
        }

        List<FlipInstrumentStats> result = new List<FlipInstrumentStats>(accumulators.Count);
        foreach (Accumulator accumulator in accumulators.Values)
        {
            result.Add(accumulator.ToStats());
        }
        return result;
    }

    private sealed class Accumulator
    {
        private readonly string displaySymbol;
        private readonly string followerExchangeId;
        private string leaderExchangeId = string.Empty;
        private DateTime newestLeaderTimeUtc = DateTime.MinValue;
        private int count5M;
        private int count1H;
        private int count1D;
        private int totalSignals;
        private decimal maxSum;
        private decimal maxPercent;
        private long settledLagMsSum;
        private int settledCount;
        private int resolvedCount;

        public Accumulator(string displaySymbol, string followerExchangeId)
        {
            this.displaySymbol = displaySymbol;
            this.followerExchangeId = followerExchangeId;
        }

        public void Add(FlipSignal signal, DateTime nowUtc)
        {
            totalSignals++;
            // Windows are cumulative: a signal 3 minutes old counts toward 5M, 1H and 1D. A signal
            // dated after nowUtc has a negative age and counts in all three.
            TimeSpan age = nowUtc - signal.DetectedAtUtc;
            if (age <= TimeSpan.FromMinutes(5))
                count5M++;
            if (age <= TimeSpan.FromHours(1))
                count1H++;
            if (age <= TimeSpan.FromDays(1))
                count1D++;
            maxSum += signal.MaxDeviationPercent;
            // maxPercent starts at 0, so a group whose deviations are all negative reports 0 as
            // its maximum.
            if (signal.MaxDeviationPercent > maxPercent)
                maxPercent = signal.MaxDeviationPercent;
            // The leader reported is the one from the newest signal. On equal times the earlier
            // signal in history keeps it.
            if (signal.DetectedAtUtc > newestLeaderTimeUtc)
            {
                newestLeaderTimeUtc = signal.DetectedAtUtc;
                leaderExchangeId = signal.Pair.Leader.ExchangeId;
            }
            // Only Transferred and Expired count as resolved, so any other status is left out of
            // the transfer rate. Only Transferred signals contribute lag.
            if (signal.Status == FlipSignalStatus.Transferred)
            {
                resolvedCount++;
                settledCount++;
                settledLagMsSum += signal.LagMs;
            }
            else if (signal.Status == FlipSignalStatus.Expired)
            {
                resolvedCount++;
            }
        }

        /// <summary>
        /// Average deviation covers all signals, rounded to 3 places, e.g. a sum of 5 over 3
        /// signals gives 1.667. Average lag uses integer division, so lags of 100 and 101 give 100.
        /// Transfer rate: 3 transferred and 1 expired give 100 * 3 / 4 = 75.0, and pending signals
        /// do not change it. An empty denominator yields 0.
        /// </summary>
        public FlipInstrumentStats ToStats()
        {
            return new FlipInstrumentStats(
                displaySymbol,
                leaderExchangeId,
                followerExchangeId,
                count5M,
                count1H,
                count1D,
                totalSignals,
                totalSignals > 0 ? Math.Round(maxSum / totalSignals, 3) : 0m,
                maxPercent,
                settledCount > 0 ? settledLagMsSum / settledCount : 0,
                resolvedCount > 0 ? Math.Round(100m * settledCount / resolvedCount, 1) : 0m);
        }
    }
}
