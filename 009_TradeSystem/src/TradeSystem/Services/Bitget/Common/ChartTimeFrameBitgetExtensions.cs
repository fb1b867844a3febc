using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Bitget.Common;

/// <summary>
/// Maps <see cref="ChartTimeFrame"/> to the Bitget kline interval (the suffix of the WebSocket "candle" channel).
/// </summary>
public static class ChartTimeFrameBitgetExtensions
{
    /// <summary>
    /// Minutes are written "1m"…"30m", hours "1H"…"4H", then "1D", "1W", "1M". Any value not listed
    /// falls back to "1m".
    /// </summary>
    public static string ToBitgetInterval(this ChartTimeFrame timeFrame)
    {
        return timeFrame switch
        {
            ChartTimeFrame.OneMinute => "1m",
            ChartTimeFrame.ThreeMinutes => "3m",
            ChartTimeFrame.FiveMinutes => "5m",
            ChartTimeFrame.FifteenMinutes => "15m",
            ChartTimeFrame.ThirtyMinutes => "30m",
            ChartTimeFrame.OneHour => "1H",
            ChartTimeFrame.TwoHours => "2H",
            ChartTimeFrame.FourHours => "4H",
            ChartTimeFrame.OneDay => "1D",
            ChartTimeFrame.OneWeek => "1W",
            ChartTimeFrame.OneMonth => "1M",
            _ => "1m"
        };
    }
}
