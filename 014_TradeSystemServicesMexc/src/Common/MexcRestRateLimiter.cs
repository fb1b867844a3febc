using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// Sliding window rate limiter for MEXC REST APIs, tracked per endpoint key.
/// </summary>
public sealed class MexcRestRateLimiter
{
    private readonly object _lock = new();
    private readonly Dictionary<string, EndpointState> _endpointStates = new(StringComparer.Ordinal);
    private readonly string _label;
    private readonly int _maxRequestsPerWindow;
    private readonly long _windowMilliseconds;
    private readonly ILogger _logger;

    /// <summary>
    /// Creates a rate limiter.
    /// </summary>
    /// <param name="label">Log label (e.g. Spot, Futures).</param>
    /// <param name="maxRequestsPerWindow">Max requests per <paramref name="window"/> per endpoint key.</param>
    /// <param name="window">Sliding window duration.</param>
    /// <param name="logger">Logger.</param>
    public MexcRestRateLimiter(string label, int maxRequestsPerWindow, TimeSpan window, ILogger logger)
    {
        _label = label;
        _maxRequestsPerWindow = maxRequestsPerWindow;
        _windowMilliseconds = (long)window.TotalMilliseconds;
        _logger = logger;
    }

    /// <summary>
    /// Waits until a slot is available for the given endpoint key. Keys without prior traffic have an independent budget.
    /// </summary>
    /// <param name="endpointKey">Typically HTTP method plus normalized REST path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task WaitAsync(string endpointKey, CancellationToken ct)
    {
        // Measured from the first attempt, so the logged total includes every delay spent waiting
        // in the loop below.
        var waitStopwatchStart = Environment.TickCount64;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            long waitMs;
            lock (_lock)
            {
                if (!_endpointStates.TryGetValue(endpointKey, out var state))
                {
                    state = new EndpointState();
                    _endpointStates[endpointKey] = state;
                }

                var now = Environment.TickCount64;
                // Drops timestamps at least one window old. The queue stays ordered oldest first
                // because entries are only ever appended with the current tick.
                while (state.Timestamps.Count > 0 && now - state.Timestamps.Peek() >= _windowMilliseconds)
                    state.Timestamps.Dequeue();

                // A slot is taken by recording the time of this request. A request that is
                // cancelled later still counts against the window.
                if (state.Timestamps.Count < _maxRequestsPerWindow)
                {
                    state.Timestamps.Enqueue(now);
                    var totalWaitMs = now - waitStopwatchStart;
                    if (totalWaitMs > 2000)
                        _logger.LogInformation(
                            "MEXC {Label} REST rate limit: {EndpointKey} wait {Ms}ms.",
                            _label,
                            endpointKey,
                            totalWaitMs);
                    return;
                }

                var oldest = state.Timestamps.Peek();
                // This is the time until the oldest entry leaves the window. For example, with a
                // 1000 ms window, an oldest entry at 5000 and now at 5600, the wait is 400 ms.
                waitMs = oldest + _windowMilliseconds - now;
                // A floor of 20 ms keeps the loop from spinning on delays that are zero or tiny.
                if (waitMs < 20)
                    waitMs = 20;

                // Queue messages are logged at most once every 5 seconds per key, so callers that
                // keep waiting do not flood the log.
                if (now - state.LastQueueLogMs > 5000)
                {
                    state.LastQueueLogMs = now;
                    _logger.LogInformation(
                        "MEXC {Label} REST rate limit: {EndpointKey} queue at {Limit} per {Seconds}s window; wait ~{Wait}ms.",
                        _label,
                        endpointKey,
                        _maxRequestsPerWindow,
                        _windowMilliseconds / 1000,
                        waitMs);
                }
            }

            // The delay runs outside the lock so other keys are not blocked. Once it ends, the
            // slot is checked again, because another caller may have taken it first.
            await Task.Delay((int)waitMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each endpoint key has its own state. Entries are never removed, so the dictionary grows with
    /// the number of distinct keys.
    /// </summary>
    private sealed class EndpointState
    {
        public Queue<long> Timestamps { get; } = new();

        public long LastQueueLogMs { get; set; }
    }
}
