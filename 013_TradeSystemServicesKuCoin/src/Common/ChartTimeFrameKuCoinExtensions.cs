/*
 * Maps each chart timeframe to the interval string used in KuCoin kline stream keys, from one
 * minute up to one month.
 */
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Shared chart-timeframe → KuCoin interval mapping used by both spot and futures stream services.
/// </summary>
internal static class ChartTimeFrameKuCoinExtensions
{
    /// <summary>
    /// Any timeframe not listed falls back to "1min" instead of throwing, so an unmapped value
    /// subscribes to one-minute candles.
    /// </summary>
    public static string ToKuCoinInterval(this ChartTimeFrame timeFrame) => timeFrame switch
    {
        ChartTimeFrame.OneMinute => "1min",
        ChartTimeFrame.ThreeMinutes => "3min",
        ChartTimeFrame.FiveMinutes => "5min",
        ChartTimeFrame.FifteenMinutes => "15min",
        ChartTimeFrame.ThirtyMinutes => "30min",
        ChartTimeFrame.OneHour => "1hour",
        ChartTimeFrame.TwoHours => "2hour",
        ChartTimeFrame.FourHours => "4hour",
        ChartTimeFrame.OneDay => "1day",
        ChartTimeFrame.OneWeek => "1week",
        ChartTimeFrame.OneMonth => "1month",
        _ => "1min"
    };
}
