/*
 * Mutable settings for leader/follower flip detection, with defaults ready to use: leader
 * ExchangeIds.Aster, one follower ExchangeIds.Hyperliquid, thresholds, timeouts, staleness limits,
 * a turnover band and a position size, plus journal and grid display state. CopyBehaviorTo applies
 * one instance's detection and alert values onto another, while the target keeps its own layout,
 * sorting, open mode and retention.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Flip;

public sealed class FlipSettings
{
    public bool AutoLeader { get; set; } = true;
    public string LeaderExchangeId { get; set; } = ExchangeIds.Aster;

    /// <summary>
    /// Starts with one follower id; CopyBehaviorTo gives the target its own copy of this list.
    /// </summary>
    public List<string> FollowerExchangeIds { get; set; } = new()
    {
        ExchangeIds.Hyperliquid
    };

    public decimal MinLeaderMovePercent { get; set; } = 0.10m; // 0.1% default
    public int MoveWindowMs { get; set;} = 250;

    public decimal MinDeviationPercent { get; set; } = 0.10m;
    public decimal MinEdgePercent { get; set;} = 0.05m;
    /// <summary>
    /// A plain ratio, not a percent, so the default 0.5 means one half.
    /// </summary>
    public decimal MaxFollowerMoveRatio { get;set;} = 0.5m;
    public decimal FollowerTakerFeePercent { get;set; } = 0.02m;
    public decimal FollowerMakerFeePercent { get;set; } = 0.00m;

    /// <summary>
    /// Each duration's unit follows its name: Seconds fields count seconds and Ms fields count
    /// milliseconds, so LeaderStaleMs 2_000 is two seconds.
    /// </summary>
    public int BasisWindowSeconds { get; set;} = 60;
    public decimal CloseDeviationFraction { get;set;} = 0.5m;
    public int ConvergeTimeoutSeconds { get;set; } = 30;
    public int CooldownSeconds { get; set;} = 5;
    public int LeaderStaleMs { get; set;} = 2_000;
    public int FollowerStaleMs { get; set;} = 2_000;
    public int MaxDataDelayMs { get;set; } = 1_500;
    public decimal MinTopLiquidityUsd { get;set; } = 0m;
    /// <summary>
    /// Together with MaxFollowerTurnoverUsd this sets a default turnover band from 1,000,000 to
    /// 50,000,000 USD; no code here keeps the minimum below the maximum.
    /// </summary>
    public decimal MinFollowerTurnoverUsd { get; set;} = 1_000_000m;
    public decimal MaxFollowerTurnoverUsd { get; set;} = 50_000_000m;
    public int MaxQuoteAgeMs { get; set;} = 3_000;
    public int MaxPairs { get; set;} = 300;
    public FlipDirectionFilter Direction { get; set;} = FlipDirectionFilter.All;
    public decimal PositionSizeUsd { get; set; } = 5000m;

    public bool ConfirmOnFollowerUpdate { get; set; } = true;
    public bool ShowLeaderReference { get;set; } = true;
    public bool SoundEnabled { get; set; } = true;
    public bool ToastEnabled { get; set; } = false;

    // Журнал
    public int HistoryRetentionHours { get; set;} = 168;

    // Колонки и поведение UI
    public Dictionary<string, double> ColumnWidths { get; set;} = new();
    /// <summary>
    /// The column collections start empty, so a new instance holds no saved order, visibility or
    /// widths.
    /// </summary>
    public List<string> ColumnOrder { get; set;} = new();
    public Dictionary<string, bool> ColumnVisibility { get;set;} = new();
    public int OpenMode { get; set;} = 0;
    /// <summary>
    /// Null means no sort column is stored, while the sort direction already defaults to
    /// descending.
    /// </summary>
    public string? SortMemberPath { get; set;}
    public bool SortDescending { get;set; } = true;

    /// <summary>
    /// Copies the behavior/calculation fields from this instance into <paramref name="target"/>.
    /// UI state (columns, sort, open mode) and history retention are not copied.
    /// </summary>
    public void CopyBehaviorTo(FlipSettings target)
    {
        target.AutoLeader               = AutoLeader;
        target.LeaderExchangeId         = LeaderExchangeId;
        // A new list is built so that later edits to either instance's followers do not reach the
        // other; a null source list makes the List constructor throw ArgumentNullException.
        target.FollowerExchangeIds      = new List<string>(FollowerExchangeIds);
        target.MinLeaderMovePercent     = MinLeaderMovePercent;
        target.MoveWindowMs             = MoveWindowMs;
        target.MinDeviationPercent      = MinDeviationPercent;
        target.MinEdgePercent           = MinEdgePercent;
        target.MaxFollowerMoveRatio     = MaxFollowerMoveRatio;
        target.FollowerTakerFeePercent  = FollowerTakerFeePercent;
        target.FollowerMakerFeePercent  = FollowerMakerFeePercent;
        target.BasisWindowSeconds       = BasisWindowSeconds;
        target.CloseDeviationFraction   = CloseDeviationFraction;
        target.ConvergeTimeoutSeconds   = ConvergeTimeoutSeconds;
        target.CooldownSeconds          = CooldownSeconds;
        target.LeaderStaleMs            = LeaderStaleMs;
        target.FollowerStaleMs          = FollowerStaleMs;
        target.MaxDataDelayMs           = MaxDataDelayMs;
        target.MinTopLiquidityUsd       = MinTopLiquidityUsd;
        target.MinFollowerTurnoverUsd   = MinFollowerTurnoverUsd;
        target.MaxFollowerTurnoverUsd   = MaxFollowerTurnoverUsd;
        target.MaxQuoteAgeMs            = MaxQuoteAgeMs;
        target.MaxPairs                 = MaxPairs;
        target.Direction                = Direction;
        target.PositionSizeUsd           = PositionSizeUsd;
        target.ConfirmOnFollowerUpdate  = ConfirmOnFollowerUpdate;
        target.SoundEnabled             = SoundEnabled;
        target.ToastEnabled             = ToastEnabled;
        // This flag relates to display, yet it is copied along with the sound and toast flags,
        // unlike the column and sort state.
        target.ShowLeaderReference      = ShowLeaderReference;
    }
}
