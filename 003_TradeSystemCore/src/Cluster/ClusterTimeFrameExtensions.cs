/*
 * Converts cluster time frames to durations, second and minute counts, a maximum interval count
 * and label keys. The four sub-minute members are spelled out. Every other member's numeric value
 * is read directly as minutes, so ToTimeSpan, ToSeconds, ToMinutes and GetMaxIntervals all rely on
 * that encoding.
 */
using System;

namespace TradeSystem.Core.Cluster;

public static class ClusterTimeFrameExtensions
{
    public static bool IsSubMinute(this ClusterTimeFrame timeFrame) =>
        timeFrame == ClusterTimeFrame.OneSecond ||
        timeFrame == ClusterTimeFrame.FiveSeconds ||
        timeFrame == ClusterTimeFrame.FifteenSeconds ||
        timeFrame == ClusterTimeFrame.ThirtySeconds;

    public static TimeSpan ToTimeSpan(this ClusterTimeFrame timeFrame) =>
        timeFrame switch
        {
            ClusterTimeFrame.OneSecond => TimeSpan.FromSeconds(1),
            ClusterTimeFrame.FiveSeconds => TimeSpan.FromSeconds(5),
            ClusterTimeFrame.FifteenSeconds => TimeSpan.FromSeconds(15),
            ClusterTimeFrame.ThirtySeconds => TimeSpan.FromSeconds(30),
            _ => TimeSpan.FromMinutes((int)timeFrame)
        };

    /// <summary>
    /// Casts TotalSeconds to int, dropping any fraction.
    /// </summary>
    public static int ToSeconds(this ClusterTimeFrame timeFrame) =>
        (int)timeFrame.ToTimeSpan().TotalSeconds;

    /// <summary>
    /// Sub-minute members throw, so callers must check IsSubMinute first or use ToSeconds.
    /// </summary>
    public static int ToMinutes(this ClusterTimeFrame timeFrame)
    {
        if (timeFrame.IsSubMinute())
            throw new InvalidOperationException($"'{timeFrame}' is sub-minute; use ToSeconds() instead.");
        return (int)timeFrame;
    }

    /// <summary>
    /// Sub-minute frames get a flat 600. Other frames get one day's worth of intervals plus 10,
    /// never below 50. With integer division, a value of 5 gives 1440/5+10 = 298, while a value of
    /// 60 gives 34, which is raised to 50.
    /// </summary>
    public static int GetMaxIntervals(this ClusterTimeFrame timeFrame)
    {
        if (timeFrame.IsSubMinute())
            return 600;
        int minutes = timeFrame.ToMinutes();
        return Math.Max(50, (1440 / minutes) + 10);
    }

    public static string ToLocalizationKey(this ClusterTimeFrame timeFrame) =>
        timeFrame switch
        {
            ClusterTimeFrame.OneSecond => "TimeFrame_1Second",
            ClusterTimeFrame.FiveSeconds => "TimeFrame_5Seconds",
            ClusterTimeFrame.FifteenSeconds => "TimeFrame_15Seconds",
            ClusterTimeFrame.ThirtySeconds => "TimeFrame_30Seconds",
            ClusterTimeFrame.OneMinute => "TimeFrame_1Minute",
            ClusterTimeFrame.FiveMinutes => "TimeFrame_5Minutes",
            ClusterTimeFrame.TenMinutes => "TimeFrame_10Minutes",
            ClusterTimeFrame.FifteenMinutes => "TimeFrame_15Minutes",
            ClusterTimeFrame.ThirtyMinutes => "TimeFrame_30Minutes",
            ClusterTimeFrame.OneHour => "TimeFrame_1Hour",
            ClusterTimeFrame.OneDay => "TimeFrame_1Day",
            _ => timeFrame.ToString()
        };
}
