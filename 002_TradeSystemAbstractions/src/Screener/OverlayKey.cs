/*
 * Composite key that identifies one screener overlay by exchange, market type, symbol and
 * timeframe. Exchange and symbol compare ignoring case, while market type and timeframe must match
 * exactly, so "bybit"/"BTCUSDT" and "Bybit"/"btcusdt" with the same market and timeframe are one
 * key.
 */
using System;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.Screener;

/// <summary>
/// Ключ одного overlay-компонента в рамках скринера.
/// Включает MarketType, чтобы отличать фьючерсные свечи от спотовых для одного и того же символа.
/// </summary>
public readonly struct OverlayKey : IEquatable<OverlayKey>
{
    public string ExchangeId { get; }
    public MarketType MarketType { get; }
    public string Symbol { get; }
    public ScreenerTimeFrame TimeFrame { get; }

    public OverlayKey(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame)
    {
        ExchangeId = exchangeId;
        MarketType = marketType;
        Symbol = symbol;
        TimeFrame = timeFrame;
    }

    public bool Equals(OverlayKey other)
        => string.Equals(ExchangeId, other.ExchangeId, StringComparison.OrdinalIgnoreCase)
           && MarketType == other.MarketType
           && string.Equals(Symbol, other.Symbol, StringComparison.OrdinalIgnoreCase)
           && TimeFrame == other.TimeFrame;

    public override bool Equals(object? obj)
        => obj is OverlayKey other && Equals(other);

    /// <summary>
    /// The strings are hashed with the same case-insensitive comparer that Equals uses, so keys
    /// that are equal land in the same bucket. Null strings hash as empty, which lets a default
    /// struct with null fields be hashed.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(ExchangeId ?? string.Empty),
            MarketType,
            StringComparer.OrdinalIgnoreCase.GetHashCode(Symbol ?? string.Empty),
            TimeFrame);

    public static bool operator ==(OverlayKey left, OverlayKey right)
        => left.Equals(right);

    public static bool operator !=(OverlayKey left, OverlayKey right)
        => !left.Equals(right);
}
