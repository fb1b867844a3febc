/*
 * Settable options for the impulse scanner: thresholds, direction, exchange/market exclusions,
 * volume and turnover limits, alert toggles, auto-clean bounds and grid layout state. Matches runs
 * an ImpulseEvent through the filters in order and returns false at the first failure. An optional
 * limit that is null is skipped.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;

namespace TradeSystem.Core.Impulses;

/// <summary>
/// Filter/settings model for the impulse (price-spike) scanner.
/// </summary>
public sealed class ImpulseSettings
{
    public bool Enabled { get; set; }

    /// <summary>Kline interval used by the detector.</summary>
    public int TimeFrameMinutes { get; set; } = 1;

    /// <summary>Minimum absolute move for a single candle.</summary>
    public decimal ThresholdPercent { get; set; } = 5m;

    public ImpulseDirection Direction { get; set; } = ImpulseDirection.Both;

    /// <summary>
    /// Entries have the form "exchangeId/marketType" and are compared case-insensitively in
    /// IsExchangeMarketDeselected.
    /// </summary>
    public List<string> DeselectedExchangeMarkets { get; set; } = new();

    /// <summary>Minimum on the USD volume of the matched candle.</summary>
    public decimal? MinCandleVolumeUsd { get; set; }

    public decimal? MinVolumeSpikeRatio { get; set; }
    public decimal? MinDailyTurnoverUsd { get; set; }
    public decimal? MaxDailyTurnoverUsd { get; set; }

    public int CooldownMinutes { get; set; } = 5;
    public bool SoundEnabled { get; set; } = true;
    public bool ToastEnabled { get; set; } = true;
    public bool TelegramEnabled { get; set; }
    public int AutoCleanHours { get; set; } = 24;

    /// <summary>
    /// Callers must apply this themselves, because the AutoCleanHours setter does not clamp. For
    /// example, 0 becomes 1 and 72 becomes 48.
    /// </summary>
    public static int ClampAutoCleanHours(int hours) =>
        System.Math.Clamp(hours, MinAutoCleanHours, MaxAutoCleanHours);

    /// <summary>Auto-clean interval bounds, in hours.</summary>
    public const int MinAutoCleanHours = 1;
    public const int MaxAutoCleanHours = 48;

    /// <summary>Last auto-clean run (UTC).</summary>
    public DateTime? LastClearUtc { get; set; }

    public Dictionary<string, double> ColumnWidths { get; set; } = new();
    public Dictionary<string, bool> ColumnVisibility { get; set; } = new();
    public string? SortMemberPath { get; set; }
    public bool SortDescending { get; set; } = true;

    public bool Matches(ImpulseEvent e)
    {
        // Compares the absolute move. With the default 5, a move of -6 passes and a move of 4.9
        // fails.
        if (System.Math.Abs(e.MovePercent) < ThresholdPercent) return false;
        // A move of exactly 0 passes both direction rules, but it gets here only when
        // ThresholdPercent is 0 or below.
        if (Direction == ImpulseDirection.Up && e.MovePercent < 0m) return false;
        if (Direction == ImpulseDirection.Down && e.MovePercent > 0m) return false;
        if (IsExchangeMarketDeselected(e.ExchangeId, e.MarketType)) return false;
        if (MinCandleVolumeUsd is not null && e.QuoteVolume < MinCandleVolumeUsd.Value) return false;
        // Once a minimum ratio is set, an event with an unknown VolumeRatio is rejected. The
        // minimum daily turnover rule treats an unknown DailyQuoteVolume the same way.
        if (MinVolumeSpikeRatio is not null && (e.VolumeRatio is null || e.VolumeRatio.Value < MinVolumeSpikeRatio.Value)) return false;
        if (MinDailyTurnoverUsd is not null && (e.DailyQuoteVolume is null || e.DailyQuoteVolume.Value < MinDailyTurnoverUsd.Value)) return false;
        if (MaxDailyTurnoverUsd is not null)
        {
            // fail-open: if the day volume is unknown, keep the candidate rather than silently hiding it
            if (e.DailyQuoteVolume is not null && e.DailyQuoteVolume.Value > MaxDailyTurnoverUsd.Value) return false;
        }
        return true;
    }

    public bool IsExchangeMarketDeselected(string exchangeId, MarketType marketType)
    {
        // An empty list excludes nothing, so the key string is not built.
        if (DeselectedExchangeMarkets.Count == 0) return false;
        // The key uses the ToString text of marketType, so stored entries must match that
        // spelling.
        var key = $"{exchangeId}/{marketType}";
        foreach (var d in DeselectedExchangeMarkets)
            if (string.Equals(d, key, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
