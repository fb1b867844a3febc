/*
 * Produces the interval codes MEXC expects for the shared ChartTimeFrame values. Spot REST
 * requests and Futures requests each have their own mapping, because the two APIs spell the same
 * period differently: one hour is "1h" on Spot but "Min60" on Futures.
 */
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Chart;

/// <summary>
/// Маппинг <see cref="ChartTimeFrame"/> на интервалы MEXC (Spot REST / Futures).
/// </summary>
public static class ChartTimeFrameMexcExtensions
{
    /// <summary>
    /// Интервал для MEXC Spot REST: <c>1m</c>, <c>5m</c>, <c>1h</c>, <c>1d</c>, <c>1M</c>.
    /// </summary>
    public static string ToMexcSpotRestInterval(this ChartTimeFrame timeFrame)
    {
        // These Spot codes are the same strings the Binance mapping produces, and unmapped enum
        // values fall back to five minutes.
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
    /// Интервал для MEXC Futures API v1: <c>Min1</c> … <c>Month1</c>.
    /// </summary>
    public static string ToMexcFuturesInterval(this ChartTimeFrame timeFrame)
    {
        // Periods up to one hour are written in minutes, and longer ones switch to the Hour, Day,
        // Week and Month prefixes. An unmapped value falls back to Min5, which matches the Spot
        // default.
        return timeFrame switch
        {
            ChartTimeFrame.OneMinute => "Min1",
            ChartTimeFrame.ThreeMinutes => "Min3",
            ChartTimeFrame.FiveMinutes => "Min5",
            ChartTimeFrame.FifteenMinutes => "Min15",
            ChartTimeFrame.ThirtyMinutes => "Min30",
            ChartTimeFrame.OneHour => "Min60",
            ChartTimeFrame.TwoHours => "Hour2",
            ChartTimeFrame.FourHours => "Hour4",
            ChartTimeFrame.OneDay => "Day1",
            ChartTimeFrame.OneWeek => "Week1",
            ChartTimeFrame.OneMonth => "Month1",
            _ => "Min5"
        };
    }
}
