/*
 * Maps each chart time frame to its bar length in seconds and to the resource key for its label.
 * Both switches cover the same eleven members and differ only in their fallback.
 */
namespace TradeSystem.Core.Chart;

public static class ChartTimeFrameExtensions
{
    /// <summary>
    /// Durations are fixed, so a month is taken as 30 days (2,592,000 s). Any value without an arm
    /// falls back to 300, the five-minute length, rather than throwing.
    /// </summary>
    public static int ToSeconds(this ChartTimeFrame timeFrame) => timeFrame switch
    {
        ChartTimeFrame.OneMinute => 60,
        ChartTimeFrame.ThreeMinutes => 180,
        ChartTimeFrame.FiveMinutes => 300,
        ChartTimeFrame.FifteenMinutes => 900,
        ChartTimeFrame.ThirtyMinutes => 1800,
        ChartTimeFrame.OneHour => 3600,
        ChartTimeFrame.TwoHours => 7200,
        ChartTimeFrame.FourHours => 14400,
        ChartTimeFrame.OneDay => 86400,
        ChartTimeFrame.OneWeek => 604800,
        ChartTimeFrame.OneMonth => 2592000,
        _ => 300
    };

    /// <summary>
    /// Unlisted values return the enum member's name, or its number if it is undefined, as the key.
    /// </summary>
    public static string ToLocalizationKey(this ChartTimeFrame timeFrame) => timeFrame switch
    {
        ChartTimeFrame.OneMinute => "TimeFrame_1Minute",
        ChartTimeFrame.ThreeMinutes => "TimeFrame_3Minutes",
        ChartTimeFrame.FiveMinutes => "TimeFrame_5Minutes",
        ChartTimeFrame.FifteenMinutes => "TimeFrame_15Minutes",
        ChartTimeFrame.ThirtyMinutes => "TimeFrame_30Minutes",
        ChartTimeFrame.OneHour => "TimeFrame_1Hour",
        ChartTimeFrame.TwoHours => "TimeFrame_2Hours",
        ChartTimeFrame.FourHours => "TimeFrame_4Hours",
        ChartTimeFrame.OneDay => "TimeFrame_1Day",
        ChartTimeFrame.OneWeek => "TimeFrame_1Week",
        ChartTimeFrame.OneMonth => "TimeFrame_1Month",
        _ => timeFrame.ToString()
    };
}
