using TradeSystem.Core.Chart;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Shared chart-timeframe → KuCoin interval mapping used by both spot and futures stream services.
/// </summary>
internal static class ChartTimeFrameKuCoinExtensions
{
    /// <summary>
    /// Any timeframe not listed falls back to "1min" instead of throwing, so an unmapped value
    /// silently streams one-minute candles.
    /// </summary>
    public static string ToKuCoinInterval(this ChartTimeFrame timeFrame) => timeFrame switch
    {
        ChartTimeFrame.M1 => "1min",
        ChartTimeFrame.M3 => "3min",
        ChartTimeFrame.M5 => "5min",
        ChartTimeFrame.M15 => "15min",
        ChartTimeFrame.M30 => "30min",
        ChartTimeFrame.H1 => "1hour",
        ChartTimeFrame.H2 => "2hour",
        ChartTimeFrame.H4 => "4hour",
        ChartTimeFrame.D1 => "1day",
        ChartTimeFrame.W1 => "1week",
        ChartTimeFrame.MN1 => "1month",
        _ => "1min"
    };
}
