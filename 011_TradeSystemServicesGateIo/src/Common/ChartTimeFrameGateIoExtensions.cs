/*
 * Maps chart timeframes to the interval strings that Gate.io candle channel keys use.
 */
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>Маппинг <see cref="ChartTimeFrame"/> в Gate.io-интервалы свечей (спот и фьючерсы).</summary>
internal static class ChartTimeFrameGateIoExtensions
{
    /// <summary>
    /// OneMonth maps to "30d", and any timeframe not listed falls back to "1m" instead of throwing.
    /// </summary>
    public static string ToGateIoInterval(this ChartTimeFrame timeFrame) => timeFrame switch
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
        ChartTimeFrame.OneMonth => "30d",
        _ => "1m"
    };
}
