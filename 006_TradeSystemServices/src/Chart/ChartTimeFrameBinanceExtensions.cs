/*
 * Translates the shared ChartTimeFrame enum to and from Binance interval strings.
 * ToBinanceInterval writes the eleven codes that FromBinanceInterval reads, so writing a named
 * time frame and reading it back returns the same value.
 */
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Chart;

/// <summary>
/// Маппинг <see cref="ChartTimeFrame"/> на интервалы Binance (Futures / Spot).
/// </summary>
public static class ChartTimeFrameBinanceExtensions
{
    /// <summary>
    /// Интервал в формате Binance (&quot;1m&quot;, &quot;4h&quot;, &quot;1d&quot; и т.д.).
    /// </summary>
    public static string ToBinanceInterval(this ChartTimeFrame timeFrame)
    {
        // Any enum value outside the eleven named cases falls back to five minutes instead of
        // failing, so an unmapped time frame quietly requests 5m candles.
        return timeFrame switch
        {
            ChartTimeFrame.OneMinute => "1m",
            ChartTimeFrame.ThreeMinutes => "3m",
            ChartTimeFrame.FiveMinutes => "5m",
            ChartTimeFrame.FifteenMinutes => "15m",
            ChartTimeFrame.ThirtyMinutes => "30m",
            ChartTimeFrame.OneHour => "1h",
            ChartTimeFrame.TwoHours => "2h",
            ChartTimeFrame.FourHours => "4h",
            ChartTimeFrame.OneDay => "1d",
            ChartTimeFrame.OneWeek => "1w",
            ChartTimeFrame.OneMonth => "1M",
            _ => "5m"
        };
    }

    /// <summary>
    /// Парсинг интервала из API Binance.
    /// </summary>
    public static ChartTimeFrame? FromBinanceInterval(string? interval)
    {
        // Matching is exact and case-sensitive, so "1m" is one minute and "1M" is one month. Null,
        // empty or unknown strings give null rather than a default.
        return interval switch
        {
            "1m" => ChartTimeFrame.OneMinute,
            "3m" => ChartTimeFrame.ThreeMinutes,
            "5m" => ChartTimeFrame.FiveMinutes,
            "15m" => ChartTimeFrame.FifteenMinutes,
            "30m" => ChartTimeFrame.ThirtyMinutes,
            "1h" => ChartTimeFrame.OneHour,
            "2h" => ChartTimeFrame.TwoHours,
            "4h" => ChartTimeFrame.FourHours,
            "1d" => ChartTimeFrame.OneDay,
            "1w" => ChartTimeFrame.OneWeek,
            "1M" => ChartTimeFrame.OneMonth,
            _ => null
        };
    }
}
