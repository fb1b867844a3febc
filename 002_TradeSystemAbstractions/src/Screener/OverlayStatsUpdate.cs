/*
 * Immutable pairing of an overlay key with its timeframe statistics, handed around as one value.
 */
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.Screener;

public readonly struct OverlayStatsUpdate
{
    public OverlayKey Key { get; }
    public TimeframeStats Stats { get; }

    public OverlayStatsUpdate(OverlayKey key, TimeframeStats stats)
    {
        Key = key;
        Stats = stats;
    }
}
