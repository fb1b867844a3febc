/*
 * Throttles connection attempts per exchange id with a sliding window of attempt times plus
 * exponential back-off after failures. Callers await ReserveConnectAsync before connecting and
 * then report the outcome with ReportConnectFailed or ReportConnectSucceeded. A failure pushes
 * BackoffUntil forward, and a success clears it. Per-exchange limiters are created lazily and
 * share one lock, and any waiting happens outside that lock. The returned reservation does nothing
 * when disposed, so attempts leave the count only by ageing out of the window.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;

namespace TradeSystem.Services.Common.Streams;

public sealed class ExchangeConnectLimit
{
    public int MaxConnects { get; init; }

    public TimeSpan Window { get; init; }

    /// <summary>
    /// Used for exchange ids missing from the configured limits. A new instance is built on each
    /// access.
    /// </summary>
    public static ExchangeConnectLimit Default => new()
    {
        MaxConnects = 60,
        Window = TimeSpan.FromMinutes(1),
    };
}

public sealed class GlobalConnectionRateCoordinator : IGlobalConnectionRateCoordinator
{
    private readonly IReadOnlyDictionary<string, ExchangeConnectLimit> _limits;
    private readonly ILogger<GlobalConnectionRateCoordinator> _logger;

    private sealed class PerExchangeLimiter
    {
        /// <summary>
        /// Timestamps are enqueued under the lock in call order, so the oldest attempt sits at the
        /// head, where pruning and the earliest-expiry lookup both read.
        /// </summary>
        public Queue<DateTime> Attempts { get; } = new();
        public int ConsecutiveFailures { get; set; }
        public DateTime BackoffUntil { get; set; }
    }

    private readonly Dictionary<string, PerExchangeLimiter> _limiters = new();
    private readonly object _gate = new();
    private bool _disposed;

    public GlobalConnectionRateCoordinator(
        IReadOnlyDictionary<string, ExchangeConnectLimit> limits,
        ILogger<GlobalConnectionRateCoordinator> logger)
    {
        _limits = limits;
        _logger = logger;
    }

    /// <summary>
    /// Each pass prunes expired attempts. An active back-off takes priority over the window. A full
    /// window waits for its oldest attempt to expire, and otherwise the attempt is recorded and the
    /// method returns. Example: 60 of 60 used and the oldest 40 s old under a 1 min window gives a
    /// 20 s wait, then a re-check. Attempts are counted at reservation, whether or not the connect
    /// later succeeds.
    /// </summary>
    public async Task<IDisposable> ReserveConnectAsync(string exchangeId, CancellationToken ct)
    {
        ThrowIfDisposed();
        var limit = _limits.TryGetValue(exchangeId, out var l) ? l : ExchangeConnectLimit.Default;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            TimeSpan? waitFor;
            lock (_gate)
            {
                var limiter = GetOrCreate(exchangeId);
                PruneExpired(limiter, limit.Window);

                var now = DateTime.UtcNow;

                if (limiter.BackoffUntil > now)
                {
                    waitFor = limiter.BackoffUntil - now;
                }
                else if (limiter.Attempts.Count >= limit.MaxConnects)
                {
                    var earliest = limiter.Attempts.Peek();
                    waitFor = (earliest + limit.Window) - now;
                    // A zero or negative wait is raised to 50 ms, because Task.Delay rejects
                    // negative spans and a zero wait would spin.
                    if (waitFor <= TimeSpan.Zero)
                        waitFor = TimeSpan.FromMilliseconds(50);
                }
                else
                {
                    limiter.Attempts.Enqueue(now);
                    waitFor = null;
                }
            }

            if (waitFor == null)
                return new NoopDisposable();

            _logger.LogDebug(
                "Global throttle 待機 exchangeId={ExchangeId}, delayMs={DelayMs}",
                exchangeId, (int)waitFor.Value.TotalMilliseconds);
            try
            {
                await Task.Delay(waitFor.Value, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new OperationCanceledException(ct);
            }
        }
    }

    public void ReportConnectFailed(string exchangeId)
    {
        ThrowIfDisposed();
        lock (_gate)
        {
            var limiter = GetOrCreate(exchangeId);
            limiter.ConsecutiveFailures++;
            // Gives 1, 2, 4, 8, 16 and 32 s for failures one to six, and 60 s from the seventh on
            // (64 capped to 60). The inner cap keeps the shift small however many failures
            // accumulate.
            var backoffSeconds = Math.Min(60, 1 << Math.Min(limiter.ConsecutiveFailures - 1, 6));
            limiter.BackoffUntil = DateTime.UtcNow.AddSeconds(backoffSeconds);

            _logger.LogWarning(
                "connect 失敗を記録 exchangeId={ExchangeId}, failures={Failures}, backoffSeconds={BackoffSeconds}",
                exchangeId, limiter.ConsecutiveFailures, backoffSeconds);
        }
    }

    public void ReportConnectSucceeded(string exchangeId)
    {
        // Does not create a limiter or check for disposal. Recorded attempts stay in the window.
        lock (_gate)
        {
            if (_limiters.TryGetValue(exchangeId, out var limiter))
            {
                if (limiter.ConsecutiveFailures > 0)
                {
                    _logger.LogInformation(
                        "connect 成功で backoff リセット exchangeId={ExchangeId}, priorFailures={PriorFailures}",
                        exchangeId, limiter.ConsecutiveFailures);
                }
                limiter.ConsecutiveFailures = 0;
                limiter.BackoffUntil = DateTime.MinValue;
            }
        }
    }

    public int CurrentConnectsLastNMinutes(string exchangeId, int minutes)
    {
        lock (_gate)
        {
            if (!_limiters.TryGetValue(exchangeId, out var limiter))
                return 0;
            // Attempts are pruned only inside ReserveConnectAsync. For spans longer than the
            // limit's window, the count covers only the entries that survived the last prune.
            var cutoff = DateTime.UtcNow.AddMinutes(-minutes);
            int count = 0;
            foreach (var t in limiter.Attempts)
                if (t >= cutoff) count++;
            return count;
        }
    }

    private PerExchangeLimiter GetOrCreate(string exchangeId)
    {
        if (!_limiters.TryGetValue(exchangeId, out var limiter))
        {
            limiter = new PerExchangeLimiter();
            _limiters[exchangeId] = limiter;
        }
        return limiter;
    }

    private static void PruneExpired(PerExchangeLimiter limiter, TimeSpan window)
    {
        var cutoff = DateTime.UtcNow - window;
        while (limiter.Attempts.Count > 0 && limiter.Attempts.Peek() < cutoff)
            limiter.Attempts.Dequeue();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(GlobalConnectionRateCoordinator));
    }

    public void Dispose()
    {
        // Cleared limiters mean counts and back-offs start fresh. ReserveConnectAsync and
        // ReportConnectFailed throw after this.
        _disposed = true;
        lock (_gate)
        {
            _limiters.Clear();
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        public void Dispose() { }
    }
}
