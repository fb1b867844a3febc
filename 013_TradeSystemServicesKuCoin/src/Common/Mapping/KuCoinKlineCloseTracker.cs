using TradeSystem.Core.Chart;

namespace TradeSystem.Services.KuCoin.Common.Mapping;

/// <summary>
/// Определение закрытия свечи из потока свечи KuCoin: поток обновляет только одну свечу,
/// переключение на следующую окно означает закрытие предыдущей. Когда последняя свеча этого мгновения —
/// закрыта, например если закрыли вкладку
/// </summary>
public sealed class KuCoinKlineCloseTracker
{
    private const long ClockToleranceSeconds = 2;

    private readonly long _frameSeconds;

    private Candle? _last;
    private long _lastClosedOpenTime;

    public KuCoinKlineCloseTracker(long frameSeconds) => _frameSeconds = frameSeconds;

    /// <param name="emit">Вывести результат</param>
    public Candle? Process(Candle candle, out Candle? emit)
    {
        var last = _last;
        var lastClosedOpenTime = _lastClosedOpenTime;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A candle counts as live until its window plus a 2 s clock allowance has passed, e.g. a
        // 60 s candle opened at 1000 is closed from now = 1062.
        var isStillLive = candle.OpenTime + _frameSeconds + ClockToleranceSeconds > now;

        // A late or older-than-current update is sent out as closed instead of reopening a candle
        // that has already passed.
        if (!isStillLive || last is not null && candle.OpenTime < last.OpenTime)
        {
            emit = AsClosed(candle);
            _lastClosedOpenTime = Math.Max(_lastClosedOpenTime, candle.OpenTime);
        }
        else
        {
            emit = candle;
        }

        Candle? closed = null;
        // The previous candle closes only when a newer window starts and it has not been closed
        // yet, so each open time closes at most once.
        if (last is not null && candle.OpenTime > last.OpenTime && last.OpenTime > lastClosedOpenTime)
        {
            closed = AsClosed(last);
            _lastClosedOpenTime = Math.Max(_lastClosedOpenTime, last.OpenTime);
        }

        // An older candle never replaces the tracked one, so late updates cannot push the tracker
        // back in time.
        if (last is null || candle.OpenTime >= last.OpenTime)
        {
            _last = candle;
        }

        return closed;
    }

    private static Candle AsClosed(Candle candle) =>
        new(candle.OpenTime, candle.Open, candle.High, candle.Low, candle.Close, candle.Volume, true);
}
