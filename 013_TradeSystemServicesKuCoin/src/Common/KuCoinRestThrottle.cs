/*
 * Sliding-window limiter for REST calls. WaitAsync returns once fewer than maxPerWindow calls were
 * admitted within the last window, and it records each admission time in a queue guarded by _sync.
 * When the window is full, it sleeps until the oldest admission leaves, but at least 10 ms, then
 * checks again.
 */
namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Внутренний rate-limit аутентифицированных REST-вызовов KuCoin: не более заданного
/// числа вызовов в скользящем окне.
/// </summary>
public sealed class KuCoinRestThrottle
{
    private readonly int _maxPerWindow;
    private readonly TimeSpan _window;
    private readonly object _sync = new();
    private readonly Queue<DateTime> _timestamps = new();

    public KuCoinRestThrottle(int maxPerWindow, TimeSpan window)
    {
        _maxPerWindow = maxPerWindow;
        _window = window;
    }

    /// <summary>Ждёт слот в окне; из лимита выталкиваются моменты старше окна.</summary>
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            TimeSpan wait;
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                // An entry exactly one window old counts as expired. For example, with 2 per
                // second and admissions at 0.0 s and 0.3 s, a call at 0.5 s waits 0.5 s.
                while (_timestamps.Count > 0 && now - _timestamps.Peek() >= _window)
                    _timestamps.Dequeue();

                if (_timestamps.Count < _maxPerWindow)
                {
                    _timestamps.Enqueue(now);
                    return;
                }

                wait = _window - (now - _timestamps.Peek());
            }

            if (wait < TimeSpan.FromMilliseconds(10)) wait = TimeSpan.FromMilliseconds(10);
            // Cancellation throws out of Task.Delay without taking a slot.
            await Task.Delay(wait, cancellationToken);
        }
    }
}
