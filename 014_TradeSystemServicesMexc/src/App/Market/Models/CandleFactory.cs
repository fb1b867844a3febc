using System.Globalization;
using TradeSystem.Core.Chart;

namespace App.Market.Models;

/// <summary>
/// Builds a <see cref="Candle"/> from the string prices of MEXC's kline arrays.
/// </summary>
internal static class CandleFactory
{
    /// <summary>
    /// Returns null when a price or the volume is not a number. The open time comes in milliseconds
    /// and goes out in seconds, as every candle carries it; the candle is closed once its close time
    /// (milliseconds) has passed.
    /// </summary>
    public static Candle? FromStrings(long openTime, string open, string high, string low, string close, string volume, long closeTime)
    {
        if (!TryParse(open, out var o) || !TryParse(high, out var h) || !TryParse(low, out var l)
            || !TryParse(close, out var c) || !TryParse(volume, out var v))
            return null;

        var isClosed = closeTime <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new Candle(openTime / 1000, o, h, l, c, v, isClosed);
    }

    private static bool TryParse(string text, out decimal value)
        => decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
