/*
 * Translates chart timeframes into the short interval codes used by Hyperliquid candle requests,
 * returning null for any timeframe without a matching code.
 */
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Hyperliquid.Common;

internal static class ChartTimeFrameHyperliquidExtensions
{
    /// <summary>
    /// Callers must handle a null result, because every timeframe outside the listed cases falls
    /// through to the default arm.
    /// </summary>
    public static string? ToHyperliquidInterval(this ChartTimeFrame timeFrame) => timeFrame switch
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
        _ => null
    };
}
