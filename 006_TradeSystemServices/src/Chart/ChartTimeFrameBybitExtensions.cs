using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Chart;

/// <summary>
/// Маппинг <see cref="ChartTimeFrame"/> на интервалы Bybit (REST kline).
/// </summary>
public static class ChartTimeFrameBybitExtensions
{
    /// <summary>
    /// Параметр <c>interval</c> для Bybit API v5 kline (минуты числом или <c>D</c>, <c>W</c>, <c>M</c>).
    /// </summary>
    public static string ToBybitInterval(this ChartTimeFrame timeFrame)
    {
        // Minutes are sent as a plain number, so hours become 60, 120 and 240. Any value not
        // listed falls back to "1", unlike the other exchanges, which fall back to 5 minutes.
        return timeFrame switch
        {
            ChartTimeFrame.OneMinute => "1",
            ChartTimeFrame.ThreeMinutes => "3",
            ChartTimeFrame.FiveMinutes => "5",
            ChartTimeFrame.FifteenMinutes => "15",
            ChartTimeFrame.ThirtyMinutes => "30",
            ChartTimeFrame.OneHour => "60",
            ChartTimeFrame.TwoHours => "120",
            ChartTimeFrame.FourHours => "240",
            ChartTimeFrame.OneDay => "D",
            ChartTimeFrame.OneWeek => "W",
            ChartTimeFrame.OneMonth => "M",
            _ => "1"
        };
    }
}
