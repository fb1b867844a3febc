/*
 * Read-only statistics for one display symbol and leader/follower exchange pairing: event counts
 * over four windows, average and maximum deviation percentages, an average convergence time and a
 * converged share percentage, all set once in the constructor.
 */
namespace TradeSystem.Core.Flip;

public sealed class FlipInstrumentStats
{
    public FlipInstrumentStats(string displaySymbol, string leaderExchangeId, string followerExchangeId,
        int countLast5Min, int countLastHour, int countLastDay, int countTotal,
        decimal averageDeviationPercent, decimal maxDeviationPercent, long averageConvergenceMs,
        decimal convergedSharePercent)
    {
        DisplaySymbol = displaySymbol;
        LeaderExchangeId = leaderExchangeId;
        FollowerExchangeId = followerExchangeId;
        // The counts are stored as given; nothing here checks that they are non-negative or that
        // the shorter windows stay within the longer ones.
        CountLast5Min = countLast5Min;
        CountLastHour = countLastHour;
        CountLastDay = countLastDay;
        CountTotal = countTotal;
        AverageDeviationPercent = averageDeviationPercent;
        MaxDeviationPercent = maxDeviationPercent;
        // A long value, so the average convergence time is held in whole milliseconds.
        AverageConvergenceMs = averageConvergenceMs;
        ConvergedSharePercent = convergedSharePercent;
    }

    public string DisplaySymbol { get; }
    public string LeaderExchangeId { get; }
    public string FollowerExchangeId { get; }
    public int CountLast5Min { get; }
    public int CountLastHour { get; }
    public int CountLastDay { get; }
    public int CountTotal { get; }
    public decimal AverageDeviationPercent { get; }
    public decimal MaxDeviationPercent { get; }
    public long AverageConvergenceMs { get; }
    public decimal ConvergedSharePercent { get; }
}
