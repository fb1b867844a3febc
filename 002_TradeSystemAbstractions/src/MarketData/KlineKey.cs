/*
 * Identifies a kline subscription by symbol and timeframe. The symbol is compared
 * case-insensitively, so keys whose symbols differ only in case count as one entry in hash sets
 * such as the trackers' per-subscriber sets and unions.
 */
using System;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Ключ kline-подписки: символ + таймфрейм.
/// </summary>
public readonly struct KlineKey : IEquatable<KlineKey>
{
    public string Symbol { get; }
    public ScreenerTimeFrame TimeFrame { get; }

    public KlineKey(string symbol, ScreenerTimeFrame timeFrame)
    {
        Symbol = symbol;
        TimeFrame = timeFrame;
    }

    public bool Equals(KlineKey other)
        => string.Equals(Symbol, other.Symbol, StringComparison.OrdinalIgnoreCase)
            && TimeFrame == other.TimeFrame;

    public override bool Equals(object? obj) => obj is KlineKey other && Equals(other);

    /// <summary>
    /// Uses the same ordinal ignore-case comparer as Equals, so equal keys hash alike; a null
    /// symbol hashes as empty.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(Symbol ?? string.Empty), TimeFrame);

    public static bool operator ==(KlineKey a, KlineKey b) => a.Equals(b);
    public static bool operator !=(KlineKey a, KlineKey b) => !a.Equals(b);
}
