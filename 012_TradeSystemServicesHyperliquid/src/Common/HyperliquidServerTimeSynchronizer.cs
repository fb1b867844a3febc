/*
 * Estimates how far the local clock is ahead of the Hyperliquid server clock and hands out
 * server-aligned timestamps. MeasureOffset times one exchangeStatus request, takes the midpoint of
 * the local times before and after it, and subtracts the server's "time" field. Synchronize runs
 * three such measurements, averages the ones that succeed, stores the result atomically and only
 * then starts the one-minute timer. Each timer tick replaces the offset with a single fresh
 * measurement on the thread pool, and GetTimestamp subtracts the current offset from the local
 * clock.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>
/// Синхронизация времени с сервером Hyperliquid по полю <c>time</c> ответа <c>exchangeStatus</c>.
///
/// <see cref="Synchronize"/> выполняет стартовые измерения и усредняет смещение;
/// затем раз в минуту смещение обновляется фоновым замером.
/// </summary>
public sealed class HyperliquidServerTimeSynchronizer : IServerTimeSynchronizer, IDisposable
{
    /// <summary>Интервал фоновой пересинхронизации.</summary>
    private static readonly TimeSpan ResyncInterval = TimeSpan.FromMinutes(1);

    /// <summary>Тело запроса <c>exchangeStatus</c> (для стартовой синхронизации и фоновых обновлений).</summary>
    private const string Request = "{\"type\":\"exchangeStatus\"}";

    private readonly HyperliquidInfoClient _client;
    private readonly ILogger<HyperliquidServerTimeSynchronizer> _logger;
    private readonly Timer _resyncTimer;

    /// <summary>Смещение локальное время - сервер (ms). Положительное: локальные часы впереди.</summary>
    private long _offsetMs;
    private bool _disposed;

    public long OffsetMs => Interlocked.Read(ref _offsetMs);

    public HyperliquidServerTimeSynchronizer(
        HyperliquidInfoClient client,
        ILogger<HyperliquidServerTimeSynchronizer> logger)
    {
        _client = client;
        _logger = logger;

        // Both infinite spans create the timer disarmed, so no background resync happens until
        // Synchronize has succeeded at least once.
        _resyncTimer = new Timer(OnResyncTimerElapsed, null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    /// <inheritdoc />
    public long GetTimestamp()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: a local time of 1,000,500 ms and an offset of 500 give a server-aligned
        // timestamp of 1,000,000 ms.
        return now - Interlocked.Read(ref _offsetMs);
    }

    /// <inheritdoc />
    public async Task Synchronize(CancellationToken cancellationToken = default)
    {
        long totalOffset = 0;
        var successCount = 0;

        // The catch below takes every exception type, so each failed attempt is only logged and
        // the loop always makes all three attempts.
        for (var i = 0; i < 3; i++)
        {
            try
            {
                var offset = await MeasureOffset(cancellationToken).ConfigureAwait(false);
                totalOffset += offset;
                successCount++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[TimeSync] [Hyperliquid] Ошибка измерения смещения (попытка {Attempt}/{Total})",
                    i + 1, 3);
            }
        }

        if (successCount > 0)
        {
            // Integer division truncates toward zero: offsets 10, 12 and 15 from three successes
            // give 37 / 3 = 12.
            var averageOffset = totalOffset / successCount;
            Interlocked.Exchange(ref _offsetMs, averageOffset);

            _logger.LogInformation(
                "[TimeSync] [Hyperliquid] Синхронизировано. Смещение: {Offset}мс. Измерений: {Count}/{Total}",
                averageOffset, successCount, 3);

            // Calling Synchronize again after a success re-arms the timer, so the next background
            // tick is a full interval away.
            _resyncTimer.Change(ResyncInterval, ResyncInterval);
        }
        else
        {
            // When all three attempts fail, the previous offset stays in place (0 before any
            // success) and the timer is not started.
            _logger.LogError("[TimeSync] [Hyperliquid] Не удалось синхронизировать время. Используем локальное.");
        }
    }

    private async Task<long> MeasureOffset(CancellationToken cancellationToken)
    {
        var localBefore = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var json = await _client.PostAsync(Request, 2, HyperliquidRestPriority.High, cancellationToken)
            .ConfigureAwait(false);
        var localAfter = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        using var document = System.Text.Json.JsonDocument.Parse(json);
        var serverTime = HyperliquidJson.ReadInt64(document.RootElement, "time");
        // A zero or negative value is treated as a parse failure, and the exception reaches the
        // catch in Synchronize or in the timer callback.
        if (serverTime <= 0)
        {
            throw new FormatException("Не удалось распарсить exchangeStatus.time Hyperliquid");
        }

        // Using the midpoint assumes equal latency in both directions. Example: before 1000, after
        // 1040 and server 1000 give a midpoint of 1020 and an offset of 20.
        var localMid = (localBefore + localAfter) / 2;
        var offset = localMid - serverTime;

        _logger.LogDebug(
            "[TimeSync] [Hyperliquid] Замер: local={Local}мс, server={Server}мс, offset={Offset}мс, RTT={Rtt}мс",
            localMid, serverTime, offset, localAfter - localBefore);

        return offset;
    }

    private void OnResyncTimerElapsed(object? state)
    {
        // A tick can still arrive around Dispose, and this check stops a new measurement from
        // being started after disposal.
        if (_disposed)
        {
            return;
        }

        // The task is not awaited, so a slow measurement can overlap the next tick. Its exceptions
        // are caught inside it, so a failure only logs and leaves the current offset unchanged.
        _ = Task.Run(async () =>
        {
            try
            {
                // Unlike Synchronize, a background resync stores one measurement without averaging
                // and cannot be cancelled.
                var offset = await MeasureOffset(CancellationToken.None).ConfigureAwait(false);
                Interlocked.Exchange(ref _offsetMs, offset);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[TimeSync] [Hyperliquid] Ошибка пересинхронизации, сохраняем текущее смещение");
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the timer is disposed, so a callback that is already queued
        // returns early.
        _disposed = true;
        _resyncTimer.Dispose();
    }
}
