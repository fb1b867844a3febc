using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Bybit.Common;

/// <summary>
/// Synchronizes local time with Bybit exchange server time.
/// </summary>
public sealed class BybitServerTimeSynchronizer : IServerTimeSynchronizer, IDisposable
{
    /// <summary>
    /// Each resync replaces the averaged offset with one fresh single-request measurement rather
    /// than repeating the three-attempt average.
    /// </summary>
    private static readonly TimeSpan _resyncInterval = TimeSpan.FromMinutes(1);

    private readonly HttpClient _httpClient;
    private readonly ILogger<BybitServerTimeSynchronizer> _logger;
    private readonly Timer _resyncTimer;

    /// <summary>
    /// Gets the current synchronization offset in milliseconds.
    /// Positive means the local clock is ahead of the server.
    /// </summary>
    public long OffsetMs => Interlocked.Read(ref _offsetMs);

    private long _offsetMs;
    private bool _hasValidSync;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="BybitServerTimeSynchronizer"/> class.
    /// </summary>
    /// <param name="httpClient">Logically named HTTP client for Bybit API.</param>
    /// <param name="logger">Logger for diagnostic information.</param>
    public BybitServerTimeSynchronizer(HttpClient httpClient, ILogger<BybitServerTimeSynchronizer> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        // The timer starts disarmed and is only armed after the first successful Synchronize, so
        // no background resync runs before an offset exists.
        _resyncTimer = new Timer(OnResyncTimer, state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Gets the adjusted timestamp in milliseconds.
    /// </summary>
    /// <returns>Current time adjusted by the server offset.</returns>
    public long GetTimestamp()
    {
        var localMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var offsetMs = Interlocked.Read(ref _offsetMs);
        // The offset is measured as local minus server, so subtracting it gives server time.
        // Example: local 1000, offset 40 gives 960.
        return localMs - offsetMs;
    }

    /// <summary>
    /// Performs repeated synchronization attempts, averages the offset and reports results to the logger.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task Synchronize(CancellationToken cancellationToken = default)
    {
        long totalOffsetMs = 0;
        var attemptCount = 0;
        const int maxAttempts = 3;

        for (var i = 0; i < maxAttempts; i++)
        {
            try
            {
                var offsetMs = await GetServerTimeOffsetAsync(cancellationToken).ConfigureAwait(false);
                totalOffsetMs += offsetMs;
                attemptCount++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Time sync attempt {Attempt}/{MaxAttempts} failed", i + 1, maxAttempts);
            }
        }

        if (attemptCount > 0)
        {
            // Integer division truncates toward zero: offsets 10, 11 and 13 total 34 and average
            // 11. Failed attempts are left out of both the sum and the count.
            var averageOffsetMs = totalOffsetMs / attemptCount;
            Interlocked.Exchange(ref _offsetMs, averageOffsetMs);
            _hasValidSync = true;

            _logger.LogInformation(
                "Time sync success. Offset: {OffsetMs}ms ({Direction}), Absolute: {AbsoluteMs}ms, Attempts: {Attempts}/{Total}",
                averageOffsetMs,
                averageOffsetMs > 0 ? "Local lags" : "Local ahead",
                Math.Abs(averageOffsetMs),
                attemptCount,
                maxAttempts);

            // Calling Synchronize again restarts the interval from now instead of adding a second
            // timer.
            _resyncTimer.Change(_resyncInterval, _resyncInterval);
        }
        else
        {
            // On total failure the previous offset stays in use, and the timer keeps whatever
            // schedule it already had.
            _logger.LogError("Time sync failed for all attempts");
        }
    }

    /// <summary>
    /// Fetches the server time offset in milliseconds, using round-trip latency compensation.
    /// </summary>
    private async Task<long> GetServerTimeOffsetAsync(CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each request is cut off after five seconds, so one stalled call cannot hold up the whole
        // loop of attempts.
        cts.CancelAfter(TimeSpan.FromSeconds(5));

        // Both local readings bracket the request, so the server stamp is assumed to fall near the
        // middle of the round trip.
        var localStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var response = await _httpClient.GetAsync("/v5/market/time", cts.Token).ConfigureAwait(false);
        var localEndMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The status is checked only after the end time is taken, so that reading covers only the
        // network wait.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var serverMs = ParseBybitServerTimeMs(json);

        // Example: a start of 1000 and an end of 1100 give a midpoint of 1050. A server time of
        // 1020 then gives an offset of 30, with an RTT of 100.
        var localMidMs = (localStartMs + localEndMs) / 2;
        var rttOffset = localMidMs - serverMs;
        var roundTripMs = localEndMs - localStartMs;

        _logger.LogDebug("Server sync: LocalMid={LocalMidMs}ms, Server={ServerMs}ms, Offset={OffsetMs}ms, RTT={RttMs}ms",
            localMidMs, serverMs, rttOffset, roundTripMs);

        return rttOffset;
    }

    /// <summary>
    /// Parses the Bybit time response and returns the server time in milliseconds.
    /// Bybit V5 returns timeNano (nanoseconds) or timeSecond in result object.
    /// </summary>
    private static long ParseBybitServerTimeMs(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var resultObj = root.GetProperty("result");

        if (resultObj.TryGetProperty("timeNano", out var timeNano))
        {
            // Nanoseconds are divided down to milliseconds and the fraction is dropped. If the
            // value is not numeric, long.Parse throws, and the caller counts that as a failed
            // attempt.
            return long.Parse(timeNano.GetString()!) / 1_000_000;
        }

        // Second resolution can be off by as much as 999 ms, so this field is used only when
        // timeNano is absent. If neither field exists, GetProperty throws.
        var timeSecond = resultObj.GetProperty("timeSecond").GetString()!;
        return long.Parse(timeSecond) * 1000;
    }

    private void OnResyncTimer(object? state)
    {
        if (_disposed)
        {
            return;
        }

        // The timer callback is synchronous, so the resync is handed off and not awaited. Its
        // exceptions are caught inside ResyncAsync.
        _ = Task.Run(ResyncAsync);
    }

    private async Task ResyncAsync()
    {
        var previousOffsetMs = Interlocked.Read(ref _offsetMs);
        try
        {
            // Background resync has no outside token, so only the five-second limit inside
            // GetServerTimeOffsetAsync can end it.
            var offsetMs = await GetServerTimeOffsetAsync(CancellationToken.None);
            Interlocked.Exchange(ref _offsetMs, offsetMs);
            _logger.LogInformation("Time resync. Offset: {OffsetMs}ms, Previous: {PreviousOffsetMs}ms", offsetMs, previousOffsetMs);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Background resync failed");
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the timer is disposed, so a callback already in flight returns
        // without starting a new resync.
        _disposed = true;
        _resyncTimer.Dispose();
    }
}
