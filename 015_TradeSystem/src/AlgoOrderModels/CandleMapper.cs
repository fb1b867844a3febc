/*
 * Turns one OKX candle row of string fields into a Candle. It returns null when the row is too
 * short, the timestamp is not an integer or any price or volume field fails to parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TradeSystem.Core.Chart;
using TradeSystem.Services.Okx.Common;

namespace AlgoOrderModels;

internal static class CandleMapper
{
    public static Candle? ToCandle(List<string> data)
    {
        // Index 8 is read below, so at least nine fields are required.
        if (data == null || data.Count < 9)
        {
            return null;
        }

        if (!long.TryParse(data[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms))
        {
            return null;
        }

        if (!TryParseDecimal(data[1], out var o) ||
            !TryParseDecimal(data[2], out var h) ||
            !TryParseDecimal(data[3], out var l) ||
            !TryParseDecimal(data[4], out var c) ||
            !TryParseDecimal(data[5], out var v))
        {
            return null;
        }

        var bar = data[8];
        // Only an exact match with the closed flag marks the candle closed; any other value leaves
        // it open.
        var isClosed = bar == OkxExchangeMarkets.ChartConfirmFlagClosed;
        // Integer division truncates milliseconds to whole seconds, so 1700000000999 becomes
        // 1700000000.
        var openTime = ms / 1000;

        return new Candle(openTime, o, h, l, c, v, isClosed);
    }

    private static bool TryParseDecimal(string raw, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = default;
            return false;
        }

        // The invariant culture makes "." the decimal separator on any machine locale, and
        // exponent forms such as "1E-5" are accepted.
        return decimal.TryParse(
            raw,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture,
            out value);
    }
}
