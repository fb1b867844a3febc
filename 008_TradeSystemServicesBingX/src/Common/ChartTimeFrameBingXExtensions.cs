using TradeSystem.Core.Chart;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Таймфрейм графика → интервал BingX. Спот-поток пишет интервал словами (<c>1min</c>, <c>1hour</c>, <c>1day</c>),
/// поток фьючерсов (swap) и REST — коротко (<c>1m</c>, <c>1h</c>, <c>1d</c>).
/// </summary>
internal static class ChartTimeFrameBingXExtensions
{
    public static string ToBingXInterval(this ChartTimeFrame timeFrame, bool isSpot) => isSpot
        ? timeFrame switch
        {
            ChartTimeFrame.OneMinute => "1min",
            ChartTimeFrame.ThreeMinutes => "3min",
            ChartTimeFrame.FiveMinutes => "5min",
            ChartTimeFrame.FifteenMinutes => "15min",
            ChartTimeFrame.ThirtyMinutes => "30min",
            ChartTimeFrame.OneHour => "60min",
            ChartTimeFrame.TwoHours => "2hour",
            ChartTimeFrame.FourHours => "4hour",
            ChartTimeFrame.OneDay => "1day",
            ChartTimeFrame.OneWeek => "1week",
            ChartTimeFrame.OneMonth => "1mon",
            _ => "1min"
        }
        : timeFrame switch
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
            _ => "1m"
        };
}
