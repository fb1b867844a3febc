/*
 * Immutable snapshot of one flip signal: its pair, its side, its lifecycle status, and the moves,
 * deviation, edge, prices, liquidity, lag and data delays measured when the snapshot was built. No
 * property has a setter, so any change in status or metrics needs a new instance; Id and
 * DetectedAtUtc are stored as given.
 */
namespace TradeSystem.Core.Flip;

public sealed class FlipSignal
{
    public long Id { get; }
    public FlipInstrumentPair Pair { get; }
    public FlipDirection Direction { get; }
    public FlipSignalStatus Status { get; }
    /// <summary>
    /// HistoryKey joins Pair.Key and the ticks of this time. A pair keyed "X" and detected at tick
    /// 638000000000000000 gives "X#638000000000000000", so two signals of one pair detected at the
    /// same tick share a key.
    /// </summary>
    public DateTime DetectedAtUtc { get; }

    public decimal LeaderMovePercent { get; }
    public int MoveWindowMs { get; }
    public decimal BasisPercent { get; }
    public decimal DeviationPercent { get; }
    public decimal MaxDeviationPercent { get; }
    public decimal EdgePercent { get; }
    public decimal MaxEdgePercent { get; }
    public decimal LeaderPrice { get; }
    public decimal FollowerEntryPrice { get; }
    public decimal FollowerTopLiquidityUsd { get; }
    public long LagMs { get; }
    public DateTime? ConvergenceStartUtc { get; }
    public DateTime? ClosedAtUtc { get; }
    public int LeaderDataDelayMs { get; }
    public int FollowerDataDelayMs { get; }
    /// <summary>
    /// IsUnreliable is stored as given; the constructor does not work it out from the delay values.
    /// </summary>
    public bool IsUnreliable { get; }
    public int FollowerUpdates { get; }

    // Уникальный ключ для истории (ключ пары + момент появления)
    public string HistoryKey => $"{Pair.Key}#{DetectedAtUtc.Ticks}";

    /// <summary>
    /// Assigns each argument to its matching property unchanged, with no range or consistency
    /// checks. For example, a Closed status with a null ClosedAtUtc is accepted.
    /// </summary>
    public FlipSignal(
        long id,
        FlipInstrumentPair pair,
        FlipDirection direction,
        FlipSignalStatus status,
        DateTime detectedAtUtc,
        decimal leaderMovePercent,
        int moveWindowMs,
        decimal basisPercent,
        decimal deviationPercent,
        decimal maxDeviationPercent,
        decimal edgePercent,
        decimal maxEdgePercent,
        decimal leaderPrice,
        decimal followerEntryPrice,
        decimal followerTopLiquidityUsd,
        long lagMs,
        DateTime? convergenceStartUtc,
        DateTime? closedAtUtc,
        int leaderDataDelayMs,
        int followerDataDelayMs,
        bool isUnreliable,
        int followerUpdates)
    {
        Id = id;
        Pair = pair;
        Direction = direction;
        Status = status;
        DetectedAtUtc = detectedAtUtc;
        LeaderMovePercent = leaderMovePercent;
        MoveWindowMs = moveWindowMs;
        BasisPercent = basisPercent;
        DeviationPercent = deviationPercent;
        MaxDeviationPercent = maxDeviationPercent;
        EdgePercent = edgePercent;
        MaxEdgePercent = maxEdgePercent;
        LeaderPrice = leaderPrice;
        FollowerEntryPrice = followerEntryPrice;
        FollowerTopLiquidityUsd = followerTopLiquidityUsd;
        LagMs = lagMs;
        ConvergenceStartUtc = convergenceStartUtc;
        ClosedAtUtc = closedAtUtc;
        LeaderDataDelayMs = leaderDataDelayMs;
        FollowerDataDelayMs = followerDataDelayMs;
        IsUnreliable = isUnreliable;
        FollowerUpdates = followerUpdates;
    }
}
