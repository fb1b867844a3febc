/*
 * Maps the shared ChartTimeFrame values to two OKX v5 names: a channel name for real-time candles
 * and a bar parameter for REST candle history. The two tables differ, so the caller must choose
 * the one that matches how the candles are requested.
 */
using System;
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Chart;

/// <summary>
/// Маппинг <see cref="ChartTimeFrame"/> на каналы и <c>bar</c> OKX API v5.
/// </summary>
public static class ChartTimeFrameOkxExtensions
{
    /// <summary>
    /// Канал real-time kline для OKX v5: <c>candle1m</c>, …, <c>candle1Dutc</c>.
    /// </summary>
    public static string ToOkxChannel(this ChartTimeFrame timeFrame)
    {
        // Three minutes throws NotSupportedException here, so code that subscribes by channel must
        // exclude or catch it. Hours use an uppercase H, and the day, week and month channels
        // carry the utc suffix.
        return timeFrame switch
        {
            ChartTimeFrame.OneMinute => "candle1m",
            ChartTimeFrame.ThreeMinutes => throw new NotSupportedException("OKX v5 не поддерживает таймфрейм 3 минуты"),
            ChartTimeFrame.FiveMinutes => "candle5m",
            ChartTimeFrame.FifteenMinutes => "candle15m",
            ChartTimeFrame.ThirtyMinutes => "candle30m",
            ChartTimeFrame.OneHour => "candle1H",
            ChartTimeFrame.TwoHours => "candle2H",
            ChartTimeFrame.FourHours => "candle4H",
            ChartTimeFrame.OneDay => "candle1Dutc",
            ChartTimeFrame.OneWeek => "candle1Wutc",
            ChartTimeFrame.OneMonth => "candle1Mutc",
            _ => "candle5m"
        };
    }

    /// <summary>
    /// Параметр <c>bar</c> для REST истории свечей OKX v5.
    /// </summary>
    public static string ToOkxBar(this ChartTimeFrame timeFrame)
    {
        // Unlike the channel table, three minutes maps to "3m" here, and month is a plain "1M"
        // while day and week keep the utc suffix. Unmapped values fall back to 5m.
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
            ChartTimeFrame.OneDay => "1Dutc",
            ChartTimeFrame.OneWeek => "1Wutc",
            ChartTimeFrame.OneMonth => "1M",
            _ => "5m"
        };
    }
}
