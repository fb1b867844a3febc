/*
 * Keeps the clock offset that signed Bitget requests subtract from local time. Synchronize times
 * one server-time request and assumes the server stamped the middle of the round trip. It then
 * replaces the offset atomically. Any failure other than the caller's cancellation is logged and
 * keeps the previous offset, which starts at 0, so GetTimestamp equals local time until the first
 * success.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Bitget.Common;

/// <summary>
/// Offset of the local clock from the Bitget server (<c>GET /api/v2/public/time</c>,
/// <c>data.serverTime</c> in Unix ms) for the ACCESS-TIMESTAMP of signed requests.
/// A positive offset means the local clock runs ahead.
/// </summary>
public sealed class BitgetServerTimeSynchronizer : IServerTimeSynchronizer
{
    private const string ServerTimePath = "/api/v2/public/time";

    private readonly HttpClient _httpClient;
    private readonly ILogger<BitgetServerTimeSynchronizer> _logger;
    /// <summary>
    /// Read and written only through Interlocked, so a 64-bit value cannot tear between Synchronize
    /// and concurrent GetTimestamp calls.
    /// </summary>
    private long _offsetMs;

    public BitgetServerTimeSynchronizer(HttpClient httpClient, ILogger<BitgetServerTimeSynchronizer> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public long OffsetMs => Interlocked.Read(ref _offsetMs);

    /// <summary>
    /// With local time 10500 and an offset of 500, the signed timestamp is 10000.
    /// </summary>
    public long GetTimestamp() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - OffsetMs;

    public async Task Synchronize(CancellationToken cancellationToken = default)
    {
        try
        {
            var localStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using var response = await _httpClient.GetAsync(ServerTimePath, cancellationToken).ConfigureAwait(false);
            // The end time is taken before the status check, so it measures only the round trip.
            var localEndMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            response.EnsureSuccessStatusCode();

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var root = document.RootElement;
            // serverTime is accepted both as a JSON string and as a raw number.
            if (!root.TryGetProperty("code", out var code) || code.GetString() != BitgetApiErrorCodes.Success ||
                !root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("serverTime", out var serverTime) ||
                !long.TryParse(serverTime.ValueKind == JsonValueKind.String ? serverTime.GetString() : serverTime.GetRawText(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var serverMs))
            {
                _logger.LogWarning("[Bitget] [Time] Unexpected server time reply; offset unchanged");
                return;
            }

            // The server stamp is taken as the middle of the round trip.
            var offset = (localStartMs + localEndMs) / 2 - serverMs;
            // Start 1000, end 1200 and server 1050 give (2200 / 2) - 1050 = 50, so the local clock
            // is 50 ms ahead; integer division drops half-milliseconds.
            Interlocked.Exchange(ref _offsetMs, offset);
            _logger.LogInformation("[Bitget] [Time] Clock offset {OffsetMs} ms (RTT {Rtt} ms)", offset, localEndMs - localStartMs);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation by the caller's token propagates; an OperationCanceledException
            // from elsewhere, such as an HttpClient timeout, is logged below like any other
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Bitget] [Time] Clock synchronisation failed; offset unchanged");
        }
    }
}
