/*
 * Immutable record of one bar: its open time, open, high, low and close prices, volume, and
 * whether the bar is final. All values are set once in the constructor and never validated.
 */
namespace TradeSystem.Core.Chart;

public sealed class Candle
{
    public long OpenTime { get; }
    public decimal Open { get; }
    public decimal High { get; }
    public decimal Low { get; }
    public decimal Close { get; }
    public decimal Volume { get; }
    public bool IsClosed { get; }

    public Candle(long openTime, decimal open, decimal high, decimal low, decimal close, decimal volume, bool isClosed)
    {
        OpenTime = openTime;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
        IsClosed = isClosed;
    }
}
