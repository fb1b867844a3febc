/*
 * Measures how far the local clock is from Gate.io server time and applies that offset to produce
 * server-aligned Unix millisecond timestamps. Synchronize makes one timed GET, parses server_time
 * and stores the offset atomically. OffsetMs and GetTimestamp read that offset from any thread.
 * Until a Synchronize call succeeds the offset stays 0, so GetTimestamp returns plain local time.
 * A failed or malformed response is logged and leaves the previous offset in place, while
 * cancellation by the caller's token is rethrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Смещение локальных часов относительно сервера Gate.io (<c>GET /api/v4/spot/time</c>,
/// <c>server_time</c> — Unix мс) для заголовка Timestamp и подписи приватного WS.
/// Положительное смещение — локальные часы спешат.
/// </summary>
public sealed class GateIoServerTimeSynchronizer : IServerTimeSynchronizer
{
    private const string TimePath = "/api/v4/spot/time";

    private readonly HttpClient _httpClient;
    private readonly ILogger<GateIoServerTimeSynchronizer> _logger;
    /// <summary>
    /// Written only through Interlocked.Exchange and read through Interlocked.Read, so a 64-bit
    /// value is never seen half-written.
    /// </summary>
    private long _offsetMs;

    public GateIoServerTimeSynchronizer(HttpClient httpClient, ILogger<GateIoServerTimeSynchronizer> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public long OffsetMs => Interlocked.Read(ref _offsetMs);

    /// <summary>
    /// Example: local 1,000,500 ms with an offset of 500 gives 1,000,000 ms.
    /// </summary>
    public long GetTimestamp() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - OffsetMs;

    public async Task Synchronize(CancellationToken cancellationToken = default)
    {
        try
        {
            var localStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using var response = await _httpClient.GetAsync(TimePath, cancellationToken).ConfigureAwait(false);
            var localEndMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The end time is taken before the status check; a non-success status throws here, and
            // the general catch below logs it without touching the offset.
            response.EnsureSuccessStatusCode();

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (!GateIoJson.ReadUnixMs(document.RootElement, "server_time", out var serverMs))
            {
                _logger.LogWarning("[Service] [GateIo] [Time] Неожиданный ответ spot/time — смещение не изменено");
                return;
            }

            // The server stamp is taken as the middle of the round trip.
            var offset = (localStartMs + localEndMs) / 2 - serverMs;
            // Example: start 1000, end 1100, server 1020 gives 2100 / 2 - 1020 = 30, so the local
            // clock is 30 ms ahead; the division truncates toward zero.
            Interlocked.Exchange(ref _offsetMs, offset);
            _logger.LogInformation("[Service] [GateIo] [Time] Смещение часов: {OffsetMs} мс (RTT {Rtt} мс)", offset, localEndMs - localStartMs);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation from the caller's own token escapes; other cancellations, such as
            // an HttpClient timeout, go to the catch below and are logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [GateIo] [Time] Синхронизация времени не удалась — смещение не изменено");
        }
    }
}
