/*
 * Turns one kline row of strings into a Candle. Index 0 is a millisecond timestamp and indexes 1–5
 * are open, high, low, close and volume; a short row or any unparsable field yields null instead
 * of throwing.
 */
using System.Globalization;
using TradeSystem.Core.Chart;

namespace Balances;

/// <summary>Bitget kline 배열을 <see cref="Candle"/>로 변환.</summary>
internal static class CandleMapper
{
    public static Candle? MapCandle(List<string> item)
    {
        if (item == null || item.Count < 6)
            return null;

        if (!long.TryParse(item[0], out var timestampMs))
            return null;

        if (!TryParseDecimal(item[1], out var open))
            return null;
        if (!TryParseDecimal(item[2], out var high))
            return null;
        if (!TryParseDecimal(item[3], out var low))
            return null;
        if (!TryParseDecimal(item[4], out var close))
            return null;
        if (!TryParseDecimal(item[5], out var volume))
            return null;

        // Integer division drops the milliseconds, so 12345 ms becomes openTime 12. Every candle
        // built here is marked not closed.
        return new Candle(
            openTime: timestampMs / 1000,
            open: open,
            high: high,
            low: low,
            close: close,
            volume: volume,
            isClosed: false);
    }

    private static bool TryParseDecimal(string? value, out decimal result)
    {
        result = 0m;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // Null or blank input fails before parsing. Float plus AllowThousands under the invariant
        // culture accepts "1,234.5" and "1e-3".
        return decimal.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }
}
