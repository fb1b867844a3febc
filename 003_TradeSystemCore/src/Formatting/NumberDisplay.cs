using System.Globalization;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Formatting;

/// <summary>
/// Numeric -> display-string formatting for the UI. Values are truncated, never rounded;
/// separators are explicit (' ' / ',').
/// </summary>
public static class NumberDisplay
{
    /// <summary>Values at or above this use K/M/B suffixes.</summary>
    public const decimal SuffixThreshold = 10_000m;

    /// <summary>
    /// The decimal separator is a comma and the group separator a space, so output does not depend
    /// on the machine's culture.
    /// </summary>
    private static readonly NumberFormatInfo CompactNumberStyle = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = " ",
        NumberGroupSizes = new[] { 3 },
    };

    /// <summary>Price display with the given number of decimals (see <see cref="Fixed"/>).</summary>
    public static string Price(decimal value, int precision) => Fixed(value, precision);

    /// <summary>First {decimals} of {value}'s fraction (never rounds); <c>decimals &lt; 0</c> means
    /// "unlimited", delegating to <see cref="Exact"/>.</summary>
    public static string Fixed(decimal value, int decimals)
    {
        if (decimals < 0)
            return Exact(value);
        return FormatFixed(Truncate(value, decimals), decimals);
    }

    /// <summary>Full saved value without K/M/B suffixes (e.g. detail/popup views, tooltips).</summary>
    public static string Exact(decimal value, bool signed = false)
    {
        var text = FormatPlain(value);
        return signed && value > 0 ? "+" + text : text;
    }

    /// <summary>Number of decimal digits a value carries.</summary>
    public static int DecimalsOf(decimal step) => (decimal.GetBits(step)[3] >> 16) & 0x7F;

    /// <summary>Volume/open-interest: with K/M/B from 10 000, otherwise 0-2 decimals
    /// (no rounding). An explicit <paramref name="decimalPlaces"/> overrides the automatic
    /// decimals.</summary>
    public static string Volume(decimal value, int decimalPlaces = -1)
    {
        var abs = Math.Abs(value);
        if (abs >= SuffixThreshold)
            return FormatCompact(value, decimalPlaces < 0 ? 1 : decimalPlaces);

        // Automatic decimals shrink as size grows: 0.57 shows as "0,5", 5.678 as "5,67", 56.78 as
        // "56,7" and 567.8 as "567".
        var decimals = decimalPlaces >= 0 ? decimalPlaces : VolumeDecimals(abs);
        var truncated = Truncate(value, decimals);
        return truncated == 0 ? "0" : FormatPlain(truncated);
    }

    /// <summary>Exact volume: whole part from 1, otherwise 1 decimal.</summary>
    public static string VolumeExact(decimal value)
    {
        if (Math.Abs(value) >= 1)
            return FormatPlain(Math.Truncate(value), 0);
        var truncated = Truncate(value, 1);
        return truncated == 0 ? "0" : FormatPlain(truncated);
    }

    /// <summary>Open-interest count: K/M/B from 10 000, otherwise an integer.</summary>
    public static string Count(long value) => Volume(value);

    /// <summary>Quote/value/turnover amount: K/M/B from 10 000, otherwise 1 decimal below 10
    /// and none from 10. An explicit <paramref name="decimalPlaces"/> overrides the
    /// automatic step.</summary>
    public static string Quote(decimal value, int decimalPlaces = -1)
    {
        var abs = Math.Abs(value);
        // Zero takes the "+" branch here, but a zero result still prints a bare "0" below.
        var prefix = value < 0 ? "-" : "+";
        if (abs >= SuffixThreshold)
            return prefix + FormatCompact(abs, decimalPlaces < 0 ? 1 : decimalPlaces);

        var decimals = decimalPlaces >= 0 ? decimalPlaces : abs >= 10 ? 0 : 1;
        var truncated = Truncate(abs, decimals);
        return truncated == 0 ? "0" : prefix + FormatPlain(truncated);
    }

    /// <summary>Exact quote amount, truncated to 2 decimals.</summary>
    public static string QuoteExact(decimal value)
    {
        var truncated = Truncate(value, 2);
        if (truncated == 0)
            return "0";
        return (truncated < 0 ? "-" : "+") + FormatPlain(Math.Abs(truncated));
    }

    /// <param name="value">Value already in percent.</param>
    public static string Percent(decimal value, int decimals = 2, bool signed = false) =>
        PercentValue(value, decimals, signed) + "%";

    /// <param name="value">Value already in percent. Number part without the '%' (for split header/column labels).</param>
    public static string PercentValue(decimal value, int decimals = 2, bool signed = false)
    {
        var truncated = Truncate(value, decimals);
        var text = FormatFixed(truncated, decimals);
        // Since the check is on the truncated value, -0.001 at 2 decimals gives "+0,00" when
        // signed.
        return signed && truncated >= 0 ? "+" + text : text;
    }

    /// <summary>Funding-rate style: precision depends on the magnitude, so tiny values never collapse to 0.</summary>
    public static string PercentGraded(decimal value, bool signed = false)
    {
        var magnitude = Math.Abs(value);
        // This keeps small rates visible, e.g. 0.0042 shows as "0,004%" and 0.42 as "0,42%".
        var decimals = magnitude < 0.01m ? 3 : magnitude < 1m ? 2 : 1;
        return PercentValue(value, decimals, signed) + "%";
    }

    public static string Pnl(decimal value, int decimals = 2)
    {
        var truncated = Truncate(value, decimals);
        // A zero PnL always shows a plus sign, e.g. "+0,00", so the column never shows a bare
        // zero.
        if (truncated == 0)
            return "+" + FormatFixed(0m, decimals);
        return (truncated > 0 ? "+" : "-") + FormatFixed(Math.Abs(truncated), decimals);
    }

    public static string PnlCompact(decimal value)
    {
        var abs = Math.Abs(value);
        if (abs >= SuffixThreshold)
            return (value < 0 ? "-" : "+") + FormatCompact(abs, 2);

        var truncated = Truncate(abs, 2);
        if (truncated == 0)
            return "0";
        return (value < 0 ? "-" : "+") + FormatPlain(truncated);
    }

    public static string PnlPercent(decimal value) => Percent(value, 2, true);

    public static string PnlPoints(decimal value)
    {
        var truncated = Math.Truncate(value);
        var abs = FormatPlain(Math.Abs(truncated), 0);
        // This uses the Unicode minus sign U+2212, not the ASCII hyphen that the other methods
        // use.
        return truncated < 0 ? "−" + abs : "+" + abs;
    }

    private static int VolumeDecimals(decimal abs)
    {
        if (abs >= 100)
            return 0;
        if (abs >= 10)
            return 1;
        return abs >= 1 ? 2 : 1;
    }

    private static string FormatCompact(decimal value, int decimals)
    {
        var abs = Math.Abs(value);
        decimal divisor;
        string suffix;
        if (abs >= 1_000_000_000m)
        {
            divisor = 1_000_000_000m;
            suffix = "B";
        }
        else if (abs >= 1_000_000m)
        {
            divisor = 1_000_000m;
            suffix = "M";
        }
        else
        {
            divisor = 1_000m;
            suffix = "K";
        }
        // With 1 decimal, 1 234 567 gives "1,2M", and 9 999 999 999 gives "9,9B" with no rounding
        // up.
        return FormatPlain(Truncate(value / divisor, decimals)) + suffix;
    }

    /// <summary>Shortest representation that round-trips the exact source value.</summary>
    private static string FormatPlain(decimal value) => value.ToString("0.############################", CompactNumberStyle);

    private static string FormatPlain(decimal value, int decimals)
    {
        var format = decimals > 0 ? "0." + new string('0', decimals) : "0";
        return value.ToString(format, CompactNumberStyle);
    }

    private static string FormatFixed(decimal value, int decimals) => FormatPlain(value, decimals);

    private static decimal Truncate(decimal value, int decimals)
    {
        if (decimals <= 0)
            return Math.Truncate(value);
        var factor = 1m;
        for (var i = 0; i < decimals; i++)
            factor *= 10m;
        // Truncation moves toward zero, so 1.239 with 2 decimals gives 1.23 and -1.239 gives
        // -1.23.
        return Math.Truncate(value * factor) / factor;
    }
}
