/*
 * Collects runtime diagnostics and writes them through ILogger in two ways: callers report events
 * (slow sends, subscribe bursts, UI refresh timings, reconnects) that are logged at once, some
 * only past a threshold, and four timers started in the constructor log periodic summaries every
 * 5, 10, 30 and 60 seconds. Late trades and reconnects go into concurrent per-key counters that
 * the 10- and 60-second reports drain, so each summary covers only events since the previous one.
 * Record methods may run on any thread alongside the timer callbacks. An optional UI hang probe
 * starts only after AttachUiHangProbe is called, and Dispose stops all timers.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Diagnostics;

/// <summary>
/// Singleton диагностического сборщика (UI hang + communication overload suspects).
///
/// Что собирает:
///   1. WS-send latency per source — если SendAsync >= 200ms, log
///   2. Late-trade-drop rate per symbol — агрегат за 10s
///   3. Reconnect events per source — counter, агрегат за 60s; число активных watchdog — каждые 30s
///   4. UI-thread hang probe — periodic замер задержки dispatcher
///   5. SubscribeMany burst — лог числа стримов и payload size
///
/// Пишет через ILogger.
/// Не зависит от UI-слоя.
/// </summary>
public sealed class DiagnosticsCollector : IDisposable
{
    /// <summary>
    /// Points to the most recently constructed collector; it is null before any construction and
    /// after that collector is disposed.
    /// </summary>
    public static DiagnosticsCollector? Instance { get; private set; }

    private readonly ILogger<DiagnosticsCollector> _logger;
    /// <summary>
    /// Filled by RecordLateTrade and emptied every 10 seconds by ReportLatenessAggregate.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lateTradesPerSymbol = new();
    /// <summary>
    /// Filled by RecordReconnect and emptied every 60 seconds by ReportReconnectsAggregate.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _reconnectsPerSource = new();
    /// <summary>
    /// Net count of WatchdogIncrement minus WatchdogDecrement calls, changed only through
    /// Interlocked so concurrent calls lose no updates.
    /// </summary>
    private int _watchdogActiveCount;
    private readonly Timer _consoleReportTimer;
    private readonly Timer _latenessReportTimer;
    private readonly Timer _watchdogReportTimer;
    private readonly Timer _reconnectReportTimer;
    /// <summary>
    /// Null until AttachUiHangProbe runs; Dispose handles the null case.
    /// </summary>
    private Timer? _uiHangProbeTimer;
    private Func<TimeSpan>? _uiHangProbeDispatcherDelay;
    /// <summary>
    /// Allocation total seen by the previous 5-second report; it starts at 0, so the first report's
    /// delta is everything allocated since process start.
    /// </summary>
    private long _prevTotalAllocatedBytes;
    private bool _disposed;

    public DiagnosticsCollector(ILogger<DiagnosticsCollector> logger)
    {
        _logger = logger;
        // Every new collector replaces Instance, so the static property follows the newest one.
        Instance = this;

        // Each timer first fires after one period and then repeats; callbacks run on thread-pool
        // threads, so a slow callback can overlap the next tick.
        _consoleReportTimer = new Timer(_ => ReportConsoleEnvironment(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        _latenessReportTimer = new Timer(_ => ReportLatenessAggregate(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        _watchdogReportTimer = new Timer(_ => ReportWatchdogActive(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        _reconnectReportTimer = new Timer(_ => ReportReconnectsAggregate(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

        _logger.LogInformation("[DIAG] inited");
    }

    /// <summary>
    /// Подключает UI-thread hang probe. Вызывается из UI-слоя после инициализации Dispatcher.
    /// Делает замер каждую секунду через переданный probe. Если >= 500ms — пишет warning.
    /// </summary>
    public void AttachUiHangProbe(Func<TimeSpan> probe)
    {
        // The probe is stored before the timer is created, so the first tick one second later
        // already finds it.
        _uiHangProbeDispatcherDelay = probe;
        _uiHangProbeTimer = new Timer(_ => EmitUiHangProbe(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        _logger.LogInformation("[DIAG] uiHangProbe attached");
    }

    /// <summary>
    /// Аккумулирует WS-send latency. Если SendAsync блокирует >= 200ms — пишет warning.
    /// </summary>
    public void RecordWsSendLatency(string source, long elapsedMs, int payloadBytes)
    {
        // Sends of 199 ms are ignored, while 200 ms and above are logged with the payload size.
        if (elapsedMs >= 200)
        {
            _logger.LogWarning("[DIAG] wsSend slow source={Source} elapsed={Ms}ms payloadBytes={Bytes}",
                source, elapsedMs, payloadBytes);
        }
    }

    /// <summary>Записывает факт большого subscribe-burst.</summary>
    public void RecordSubscribeBurst(string source, string op, int streamCount, int payloadBytes, long elapsedMs)
    {
        _logger.LogInformation("[DIAG] subscribeBurst source={Source} op={Op} streams={Count} bytes={Bytes} elapsed={Ms}ms",
            source, op, streamCount, payloadBytes, elapsedMs);
    }

    /// <summary>Аккумулирует late-trade-drop по символу.</summary>
    public void RecordLateTrade(string symbol)
    {
        // The first late trade for a symbol stores 1; each later one adds 1 atomically.
        _lateTradesPerSymbol.AddOrUpdate(symbol, 1, static (_, c) => c + 1);
    }

    /// <summary>Аккумулирует reconnect/watchdog event по source.</summary>
    public void RecordReconnect(string source)
    {
        // Each reconnect is both counted for the 60-second summary and logged immediately.
        _reconnectsPerSource.AddOrUpdate(source, 1, static (_, c) => c + 1);
        _logger.LogWarning("[DIAG] wsReconnect source={Source}", source);
    }

    /// <summary>
    /// Увеличивает счётчик активных watchdog.
    /// </summary>
    public void WatchdogIncrement()
    {
        Interlocked.Increment(ref _watchdogActiveCount);
    }

    /// <summary>
    /// Записывает факт уменьшения числа активных watchdog (clean shutdown WS).
    /// </summary>
    public void WatchdogDecrement()
    {
        Interlocked.Decrement(ref _watchdogActiveCount);
    }

    /// <summary>
    /// Записывает тайминг RefreshDataAsync + количество строк в DataGrid в UI thread.
    /// </summary>
    public void RecordRefreshData(long elapsedMs, int rowsCount, string trigger)
    {
        _logger.LogInformation("[DIAG] refreshData elapsed={Ms}ms rows={Rows} trigger={Trigger}",
            elapsedMs, rowsCount, trigger);
    }

    /// <summary>
    /// Записывает тайминг dispatcher-callback по LiveFuturesRow.ApplyLiveUpdates.
    /// </summary>
    public void RecordApplyLiveUpdates(long elapsedMs, int updatesCount, int totalRows)
    {
        // Either condition is enough: 10 ms with 600 updates is logged, while 40 ms with 100
        // updates is not.
        if (elapsedMs >= 50 || updatesCount >= 500)
        {
            _logger.LogInformation("[DIAG] applyLiveUpdates elapsed={Ms}ms updates={Updates} totalRows={Rows}",
                elapsedMs, updatesCount, totalRows);
        }
    }

    /// <summary>
    /// Записывает тайминги ApplyLocalSort: фильтрация MatchesFilter и сравнение компаратора — два разных
    /// кандидата на тормоз.
    /// Эмитим только если запись занимает >= 50ms.
    /// </summary>
    public void RecordApplyLocalSort(long totalMs, long filterMs, long cmpMs, long syncMs, int sourceCount, int filteredCount)
    {
        // Thresholds differ per method: 50 ms here, 100 ms for the detailed live-update breakdown,
        // and 20 ms for collection sync.
        if (totalMs >= 50)
        {
            _logger.LogInformation("[DIAG] applyLocalSort total={TotalMs}ms filter={FilterMs}ms cmp={CmpMs}ms sync={SyncMs}ms source={Source} filtered={Filtered}",
                totalMs, filterMs, cmpMs, syncMs, sourceCount, filteredCount);
        }
    }

    /// <summary>
    /// Записывает тайминги LiveFuturesRow.ApplyLiveUpdates по этапам:
    /// общее время, prep snapshot, цикл обновлений, сортировка.
    /// Эмитим только если total >= 100ms.
    /// </summary>
    public void RecordApplyLiveUpdatesDetail(long totalMs, long prepMs, long updateLoopMs, long sortMs,
        int updates, int updated, int added, long propertyChangedCount, int totalRows)
    {
        if (totalMs >= 100)
        {
            _logger.LogInformation("[DIAG] applyLiveUpdatesDetail total={TotalMs}ms prep={PrepMs}ms updateLoop={UpdMs}ms sort={SortMs}ms updates={Updates} updated={Updated} added={Added} propChanged={PropChanged} totalRows={Rows}",
                totalMs, prepMs, updateLoopMs, sortMs, updates, updated, added, propertyChangedCount, totalRows);
        }
    }

    /// <summary>
    /// Записывает тайминг SyncCollection — bulk move source-списка в Collection backing field.
    /// </summary>
    public void RecordSyncCollection(string label, long elapsedMs, int sourceCount, int targetCount)
    {
        if (elapsedMs >= 20)
        {
            _logger.LogInformation("[DIAG] syncCollection label={Label} elapsed={Ms}ms source={Source} target={Target}",
                label, elapsedMs, sourceCount, targetCount);
        }
    }

    /// <summary>Записывает факт re-subscribe-all cycle.</summary>
    public void RecordResubscribeAll(string source, int streamCount, long totalSleepMs, long totalElapsedMs)
    {
        _logger.LogWarning("[DIAG] resubAll source={Source} streams={Count} sleepMs={SleepMs} elapsedMs={Ms}",
            source, streamCount, totalSleepMs, totalElapsedMs);
    }

    /// <summary>
    /// Записывает факт обработки HandleReconnectedAsync — повтор подписок после переподключения.
    /// </summary>
    public void RecordReconnectHandled(string source, long elapsedMs)
    {
        _logger.LogInformation("[DIAG] reconnectHandled source={Source} elapsed={Ms}ms",
            source, elapsedMs);
    }

    private void ReportConsoleEnvironment()
    {
        try
        {
            // Busy threads are derived as max minus available; for example, a max of 32767 with
            // 32760 available is reported as 7 active.
            ThreadPool.GetAvailableThreads(out var workerAvail, out var ioAvail);
            ThreadPool.GetMaxThreads(out var workerMax, out var ioMax);
            ThreadPool.GetMinThreads(out var workerMin, out var ioMin);
            var pending = ThreadPool.PendingWorkItemCount;
            var completed = ThreadPool.CompletedWorkItemCount;
            var gen0 = GC.CollectionCount(0);
            var gen1 = GC.CollectionCount(1);
            var gen2 = GC.CollectionCount(2);
            // GetTotalMemory(false) does not force a collection; integer division truncates, so
            // 1.9 MB is reported as 1.
            var heapMb = GC.GetTotalMemory(false) / (1024 * 1024);
            var totalAlloc = GC.GetTotalAllocatedBytes(false);
            // Exchange stores the new total and returns the previous one, so 160 MB now after 100
            // MB last time gives allocMb5s=60.
            var allocDelta = totalAlloc - Interlocked.Exchange(ref _prevTotalAllocatedBytes, totalAlloc);
            var allocMbPer5s = allocDelta / (1024 * 1024);
            _logger.LogInformation(
                "[DIAG_ENV] workerActive={Active}/{Max} ioActive={IoActive}/{IoMax} pending={Pending} completed={Completed} gen0={Gen0} gen1={Gen1} gen2={Gen2} heapMb={HeapMb} allocMb5s={AllocMb}",
                workerMax - workerAvail, workerMax, ioMax - ioAvail, ioMax,
                pending, completed, gen0, gen1, gen2, heapMb, allocMbPer5s);
        }
        catch (Exception ex)
        {
            // Every timer callback catches its own exceptions, because an exception escaping on a
            // thread-pool thread would end the process.
            _logger.LogWarning(ex, "[DIAG_ENV] error");
        }
    }

    private void ReportLatenessAggregate()
    {
        try
        {
            // When no late trades were recorded, nothing is logged for this period.
            if (_lateTradesPerSymbol.IsEmpty) return;
            var entries = new List<KeyValuePair<string, long>>(_lateTradesPerSymbol.Count);
            foreach (var symbol in _lateTradesPerSymbol.Keys)
            {
                // TryRemove takes the count and resets the key; an increment arriving afterwards
                // re-creates the key with 1, and the next report picks it up.
                if (_lateTradesPerSymbol.TryRemove(symbol, out var count) && count > 0)
                {
                    entries.Add(new KeyValuePair<string, long>(symbol, count));
                }
            }
            // Sorting in descending order puts the worst symbols first; total and symbols still
            // cover all entries, while top lists at most 10. For A=5 and B=3 this gives total=8
            // symbols=2 top=A=5, B=3.
            entries.Sort(static (a, b) => b.Value.CompareTo(a.Value));
            var total = entries.Sum(static e => e.Value);
            var topN = Math.Min(entries.Count, 10);
            var sb = new StringBuilder();
            for (var i = 0; i < topN; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(entries[i].Key).Append('=').Append(entries[i].Value);
            }

            _logger.LogInformation("[DIAG_LATE] total={Total} symbols={Symbols} top={Top}",
                total, entries.Count, sb.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DIAG_LATE] error");
        }
    }

    private void ReportWatchdogActive()
    {
        // Unlike the other summaries, this one is logged every 30 seconds even when the count is
        // 0.
        var count = Volatile.Read(ref _watchdogActiveCount);
        _logger.LogInformation("[DIAG_WD] activeWatchdogs={Count}", count);
    }

    private void ReportReconnectsAggregate()
    {
        try
        {
            if (_reconnectsPerSource.IsEmpty) return;
            var sb = new StringBuilder();
            long total = 0;
            var first = true;
            foreach (var src in _reconnectsPerSource.Keys)
            {
                if (_reconnectsPerSource.TryRemove(src, out var c) && c > 0)
                {
                    if (!first) sb.Append(", ");
                    sb.Append(src).Append('=').Append(c);
                    total += c;
                    first = false;
                }
            }
            // If every key was taken by nothing or held 0, no line is written.
            if (total > 0)
            {
                _logger.LogInformation("[DIAG_RC] total={Total} bySource={Bysource}", total, sb.ToString());
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DIAG_RC] error");
        }
    }

    private void EmitUiHangProbe()
    {
        try
        {
            // The field is copied to a local once, so the null check and the call see the same
            // delegate.
            var probe = _uiHangProbeDispatcherDelay;
            if (probe == null) return;
            // The probe runs on the timer thread; what its TimeSpan measures is decided by the
            // caller of AttachUiHangProbe.
            var delay = probe();
            var ms = (long)delay.TotalMilliseconds;
            // Only delays of half a second or more are logged.
            if (ms >= 500)
            {
                _logger.LogWarning("[DIAG_UI] dispatcherDelayMs={Ms}", ms);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DIAG_UI] error");
        }
    }

    public void Dispose()
    {
        // Repeated calls return early, so the timers are disposed once.
        if (_disposed) return;
        _disposed = true;
        _consoleReportTimer.Dispose();
        _latenessReportTimer.Dispose();
        _watchdogReportTimer.Dispose();
        _reconnectReportTimer.Dispose();
        _uiHangProbeTimer?.Dispose();
        // Instance is cleared only when it still points here, so disposing an older collector
        // leaves a newer one reachable.
        if (Instance == this) Instance = null;
    }
}
