/*
 * Decides when streamed candles count as closed, because the same forming candle arrives
 * repeatedly without a final flag. Each Process call marks the incoming candle closed once its
 * frame plus a clock tolerance has passed, or when it is older than the last candle seen. It also
 * returns the previous candle, marked closed, when a newer open time begins.
 */
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Hyperliquid.Common.Mapping;

/// <summary>Closes Hyperliquid candles once their frame has elapsed or a newer candle has started.</summary>
internal sealed class HyperliquidKlineCloseTracker {
    private const long ClockToleranceSeconds = 2;

    private readonly long _frameSeconds;
    private readonly Func<long> _nowSeconds;
    private Candle? _last;
    private long _lastClosedOpenTime;

    public HyperliquidKlineCloseTracker(long frameSeconds, Func<long> nowSeconds) {
        this._frameSeconds = frameSeconds;
        this._nowSeconds = nowSeconds;
    }

    public Candle? Process(Candle candle, out Candle? emit) {
        var previous = _last;
        var now = _nowSeconds();
        // Example: with frame 60, open 1000 and now 1062, the check 1000 + 60 + 2 <= 1062 holds,
        // so the candle is emitted closed.
        if (candle.OpenTime + _frameSeconds + ClockToleranceSeconds <= now ||
            previous != null && candle.OpenTime < previous.OpenTime) {
            emit = AsClosed(candle);
            _lastClosedOpenTime = Math.Max(_lastClosedOpenTime, candle.OpenTime);
        } else {
            emit = candle;
        }

        Candle? closedByRollover = null;
        // _lastClosedOpenTime keeps a candle that was already emitted closed from being closed a
        // second time by the rollover.
        if (previous != null && candle.OpenTime > previous.OpenTime && previous.OpenTime > _lastClosedOpenTime) {
            // A rollover closes the previous candle whose own close was missed.
            closedByRollover = AsClosed(previous);
            _lastClosedOpenTime = previous.OpenTime;
        }

        // _last only moves forward, so a late older candle never replaces the newer one being
        // tracked.
        if (previous == null || candle.OpenTime >= previous.OpenTime) {
            this._last = candle;
        }
        return closedByRollover;
    }

    private static Candle AsClosed(Candle candle) {
        return new Candle(
            candle.OpenTime,
            candle.Open,
            candle.High,
            candle.Low,
            candle.Close,
            candle.Volume,
            true);
    }
}
