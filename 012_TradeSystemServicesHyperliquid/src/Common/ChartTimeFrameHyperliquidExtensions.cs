using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Hyperliquid.Common;

internal static class ChartTimeFrameHyperliquidExtensions
{
    /// <summary>
    /// Returns null for any time frame without a Hyperliquid interval string. Note the case: "1M"
    /// is one month, while "1m" is one minute.
    /// </summary>
    public static string? ToHyperliquidInterval(this ChartTimeFrame timeFrame) => timeFrame switch
    {
        ChartTimeFrame.Min1 => "1m",
        ChartTimeFrame.Min3 => "3m",
        ChartTimeFrame.Min5 => "5m",
        ChartTimeFrame.Min15 => "15m",
        ChartTimeFrame.Min30 => "30m",
        ChartTimeFrame.Hour1 => "1h",
        ChartTimeFrame.Hour2 => "2h",
        ChartTimeFrame.Hour4 => "4h",
        ChartTimeFrame.Day1 => "1d",
        ChartTimeFrame.Week1 => "1w",
        ChartTimeFrame.Month1 => "1M",
        _ => null
    };
}
