/*
 * Turns one websocket kline payload into a Candle. It returns null when the payload is missing or
 * when any of its five price and volume strings fails to parse, so callers never get a partly
 * filled candle. The start time is cut from milliseconds to whole seconds, and the payload's
 * confirm flag is carried over unchanged.
 */
using System.Globalization;
using TradeSystem.Core.Chart;

namespace Bybit.Payloads;

/// <summary>Converts Bybit WS kline payload fields to a Candle.</summary>
internal static class CandleMapper
{
    public static Candle? ToCandle(KlineCandle? ws)
    {
        if (ws == null)
            return null;

        if (!TryParseDecimal(ws.Open, out var open) ||
            !TryParseDecimal(ws.High, out var high) ||
            !TryParseDecimal(ws.Low, out var low) ||
            !TryParseDecimal(ws.Close, out var close) ||
            !TryParseDecimal(ws.Volume, out var volume))
            return null;

        // Integer division truncates, so 1700000000999 ms becomes 1700000000.
        var timestamp = ws.Start / 1000; // Convert ms to seconds
        return new Candle(timestamp, open, high, low, close, volume, ws.Confirm);
    }

    private static bool TryParseDecimal(string? value, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        return decimal.TryParse(
            value,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out result);
    }
}
