/*
 * Keeps the offset of the local clock from KuCoin's for request timestamps. Synchronize times one
 * GET of the server timestamp and stores the difference from the midpoint of the round trip.
 * GetTimestamp subtracts the stored offset from local time. Any failure except caller cancellation
 * keeps the previous offset, which starts at 0.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Смещение локальных часов относительно сервера KuCoin (<c>GET /api/v1/timestamp</c>,
/// data — Unix мс) для метки KC-API-TIMESTAMP. Положительное смещение — локальные часы спешат.
/// </summary>
public sealed class KuCoinServerTimeSynchronizer : IServerTimeSynchronizer
{
    private const string TimestampPath = "/api/v1/timestamp";

    private readonly HttpClient _httpClient;
    private readonly ILogger<KuCoinServerTimeSynchronizer> _logger;
    /// <summary>
    /// It is written and read with Interlocked, so readers on other threads always get the whole
    /// 64-bit value.
    /// </summary>
    private long _offsetMs;

    public KuCoinServerTimeSynchronizer(HttpClient httpClient, ILogger<KuCoinServerTimeSynchronizer> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public long OffsetMs => Interlocked.Read(ref _offsetMs);

    public long GetTimestamp() => KuCoinSignatureHelper.GetTimestampMs(OffsetMs);

    public async Task Synchronize(CancellationToken cancellationToken = default)
    {
        try
        {
            var localStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using var response = await _httpClient.GetAsync(TimestampPath, cancellationToken).ConfigureAwait(false);
            // The end time is taken before the status is checked, so the round-trip time covers
            // the whole request.
            var localEndMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            response.EnsureSuccessStatusCode();

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (!KuCoinJson.TryGetData(document.RootElement, out var data, out var error) || !KuCoinJson.TryReadInt64(data, out var serverMs))
            {
                _logger.LogWarning("[Service] [KuCoin] [Time] Неожиданный ответ timestamp ({Error}) — смещение не изменено", error);
                return;
            }

            // The server stamp is taken as the middle of the round trip.
            var offset = (localStartMs + localEndMs) / 2 - serverMs;
            // Example: start 1000, end 1100 and server 1030 give a midpoint of 1050 and an offset
            // of +20. GetTimestamp then returns the local time minus 20. The long division
            // truncates odd sums.
            Interlocked.Exchange(ref _offsetMs, offset);
            _logger.LogInformation("[Service] [KuCoin] [Time] Смещение часов: {OffsetMs} мс (RTT {Rtt} мс)", offset, localEndMs - localStartMs);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates. A timeout that throws
            // OperationCanceledException with the token unset falls to the warning below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [KuCoin] [Time] Синхронизация времени не удалась — смещение не изменено");
        }
    }
}
