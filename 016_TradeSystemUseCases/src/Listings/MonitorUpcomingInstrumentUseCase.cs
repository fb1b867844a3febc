using System.Collections.Concurrent;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.UseCases.Listings;

/// <summary>
/// Use case: monitor a single <em>pre-launch</em> instrument until it becomes
/// listed (i.e. present in the venue's <c>GetInstruments()</c>), and emit the
/// now-complete <see cref="Instrument"/> on the returned observable.
///
/// <para>
/// Detection strategies, used in this order on every loop iteration:
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       <b>Polling</b> &mdash; call <c>IInstrumentService.GetInstruments()</c>;
///       if a non-pre-launch entry matches the upcoming symbol, return it.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Trade-driven re-check</b> &mdash; the use case also subscribes to
///       <see cref="IMarketDataStreamService.SubscribeTrades"/> for the upcoming
///       instrument. Any trade implies the venue is matching orders, so the
///       instrument is almost certainly listed; the use case bumps a
///       <see cref="SemaphoreSlim"/> that wakes the polling loop out of its
///       delay so it can confirm immediately rather than waiting for the next
///       scheduled tick.
///     </description>
///   </item>
/// </list>
///
/// <para>
/// Loop behaviour
/// <c>
///     while not cancelled:
///         GetInstruments()
///         if listed: emit &amp; break
///         else:
///             if now past scheduledLaunchAt: warn (once)
///             computeDelay() &mdash; shrinks as scheduled launch approaches
///             wait for <c>Task.Delay(delay, ct)</c> OR semaphore signal OR trade
/// </c>
/// </para>
///
/// <para>
/// On disposal of the returned observable subscription the loop unwinds via
/// the cancellation token and unsubscribes the trade stream.
/// </para>
/// </summary>
public sealed class MonitorUpcomingInstrumentUseCase
{
    private readonly IInstrumentServiceFactory _serviceFactory;
    private readonly IMarketDataStreamServiceFactory _streamFactory;
    private readonly ILogger<MonitorUpcomingInstrumentUseCase> _logger;

    public MonitorUpcomingInstrumentUseCase(
        IInstrumentServiceFactory serviceFactory,
        IMarketDataStreamServiceFactory streamFactory,
        ILogger<MonitorUpcomingInstrumentUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _streamFactory = streamFactory;
        _logger = logger;
    }

    /// <summary>
    /// Outcome of one polling cycle. Distinguishing "still waiting" from
    /// "env error" lets the outer loop log appropriately (status-change
    /// transitions only, to avoid spamming on a permanently-stuck instrument).
    /// </summary>
    private enum PollResult
    {
        Unknown,         // no poll completed yet
        NotListed,       // venue list fetched, instrument not yet there
        StillPreLaunch,  // venue list contained the symbol, but still PreLaunching
        Listed,          // venue list contained a non-prelaunch entry
        EnvError,        // GetInstruments threw or service unavailable
    }
    /// <summary>
    /// Build a cold observable that emits the matching, fully-populated
    /// <see cref="Instrument"/> as soon as the venue lists it. Subscribing
    /// kicks off the polling + trade-stream loop; disposal stops it.
    /// </summary>
    public IObservable<Instrument> Execute(Instrument upcoming, DateTime? scheduledLaunchAt)
    {
        return Observable.Create<Instrument>(async (observer, ct) =>
        {
            var targetKey = $"{upcoming.ExchangeId}:{upcoming.Symbol.Value}:{upcoming.MarketType}";
            _logger.LogInformation(
                "Pre-launch monitor starting for {Target} (scheduled {Scheduled})",
                targetKey, scheduledLaunchAt?.ToString("u") ?? "n/a");

            // Resolve services once up-front. If the listing has no service we
            // can't proceed — just complete the observer.
            var listingsSvc = _serviceFactory.GetService(upcoming.ExchangeId, upcoming.MarketType);
            if (listingsSvc is null)
            {
                _logger.LogWarning(
                    "Pre-launch monitor cannot start: no market-listings service for {Target}", targetKey);
                observer.OnCompleted();
                return;
            }

            // Wake-up signal: released by trade notifications.
            var wake = new SemaphoreSlim(initialCount: 0, maxCount: 1);
            // This may return null when no stream service exists or subscribing throws; the loop
            // then relies on polling alone, and the finally block null-checks before disposing.
            var tradesSubscription = SubscribeTradesSafely(upcoming, wake, targetKey);

            // The poll count starts at zero and is bumped before each poll, so the first poll logs
            // as #1.
            int pollCount = 0;
            bool warnedPastScheduled = false;
            // Starting from Unknown makes the first real result always count as a transition, so
            // exactly one status line is logged at startup.
            PollResult lastStatus = PollResult.Unknown;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    pollCount++;
                    (PollResult result, Instrument? listed) = await PollOnceAsync(listingsSvc, upcoming, ct).ConfigureAwait(false);
                    // Only log on status-change transitions. Otherwise a venue
                    // that's been unreachable for hours would emit one log line
                    // per poll forever (60 lines/hour for a never-listing
                    // instrument).
                    if (result != lastStatus)
                        _logger.LogInformation(
                            "Pre-launch monitor for {Target} poll #{Poll}: {PrevStatus} -> {NewStatus}",
                            targetKey, pollCount, lastStatus, result);
                    lastStatus = result;

                    // The Listed case always carries an instrument from PollOnceAsync; the null
                    // check just lets the Value access below compile without a separate guard.
                    if (result == PollResult.Listed && listed is not null)
                    {
                        _logger.LogInformation(
                            "Pre-launch monitor detected listing for {Target} " +
                            "(pricePrecision={PP}, quantityPrecision={QP}) after {Poll} polls; emitting full record",
                            targetKey, listed.Value.PricePrecision, listed.Value.QuantityPrecision, pollCount);
                        observer.OnNext(listed.Value);
                        observer.OnCompleted();
                        return;
                    }

                    // The flag ensures this warning fires at most once per subscription, even
                    // though the loop may keep polling past launch for hours.
                    if (!warnedPastScheduled && scheduledLaunchAt.HasValue && DateTime.UtcNow > scheduledLaunchAt.Value)
                    {
                        warnedPastScheduled = true;
                        _logger.LogWarning(
                            "Pre-launch monitor for {Target} is past its scheduled launch and still not listed; " +
                            "continuing to poll (backoff capped at 2 minutes)", targetKey);
                    }

                    // Compute delay & await either the timer, a wake signal,
                    // or a trade event.
                    using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The delay is recomputed from the current time on every pass, so the cadence
                    // tightens or relaxes as the launch time moves closer or further behind.
                    var delay = ComputeDelay(DateTime.UtcNow, scheduledLaunchAt);
                    // The timer uses the outer token rather than waitCts, so cancelling waitCts
                    // below never faults or ends the delay; only disposal of the subscription
                    // does.
                    var delayTask = Task.Delay(delay, ct);
                    var wakeTask = wake.WaitAsync(waitCts.Token);
                    var completed = await Task.WhenAny(delayTask, wakeTask).ConfigureAwait(false);

                    // When ct is cancelled, WhenAny returns the faulted delay task without
                    // throwing; the while condition then ends the loop, and the cancelled log is
                    // skipped.
                    if (completed == wakeTask && !ct.IsCancellationRequested)
                    {
                        _logger.LogInformation(
                            "Pre-launch monitor woken early for {Target} (trade or coordinator signal); re-polling now",
                            targetKey);
                    }

                    // Withdraw a still-pending wait so it cannot swallow a later signal.
                    waitCts.Cancel();
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Pre-launch monitor cancelled for {Target}", targetKey);
            }
            catch (Exception ex)
            {
                // Failures from the polling side are normally caught inside PollOnceAsync, so this
                // path is left for errors outside it, such as a logger or observer throwing.
                _logger.LogError(ex, "Pre-launch monitor failed for {Target}", targetKey);
                observer.OnError(ex);
            }
            finally
            {
                // Disposing the trade subscription before the semaphore keeps a late trade
                // callback from releasing a semaphore that has already been disposed.
                tradesSubscription?.Dispose();
                wake.Dispose();
            }
        });
    }

    private async Task<(PollResult Result, Instrument? Listed)> PollOnceAsync(
        IInstrumentService service,
        Instrument upcoming,
        CancellationToken ct)
    {
        try
        {
            var instruments = await service.GetInstruments(ct).ConfigureAwait(false);
            foreach (var inst in instruments)
            {
                // The market type is compared first because the same symbol can appear under
                // several market types in one list.
                if (inst.MarketType != upcoming.MarketType)
                    continue;
                // The symbol comparison ignores case, so "btcusdt" matches "BTCUSDT"; the first
                // match wins, and any later duplicates are ignored.
                if (!string.Equals(inst.Symbol.Value, upcoming.Symbol.Value, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Symbol is in the venue's instrument list, but the venue may
                // still be in its "prelaunching" warmup phase before it
                // actually starts matching orders. Only the venue's flip to
                // non-prelaunch gets reported as Listed.
                return inst.IsPreLaunch
                    ? (PollResult.StillPreLaunch, null)
                    : (PollResult.Listed, inst);
            }
            return (PollResult.NotListed, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here rather than swallowed by the general catch below, so
            // it is not reported as EnvError and the outer handler can log it as a cancel.
            throw; // let the outer loop exit cleanly
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "GetInstruments() failed for {Exchange}/{MarketType} during pre-launch poll",
                upcoming.ExchangeId, upcoming.MarketType);
            // EnvError is not fatal: the loop backs off and polls again on the usual schedule.
            return (PollResult.EnvError, null);
        }
    }

    private IDisposable? SubscribeTradesSafely(
        Instrument upcoming,
        SemaphoreSlim wake,
        string targetKey)
    {
        try
        {
            var streamSvc = _streamFactory.GetService(upcoming.ExchangeId, upcoming.MarketType);
            if (streamSvc is null)
                return null;

            // Only OnNext releases the semaphore; an OnError callback merely logs, so a dead trade
            // stream silently falls back to timed polling.
            return streamSvc.SubscribeTrades(upcoming.Symbol).Subscribe(
                _ => SafeRelease(wake),
                ex => _logger.LogDebug(ex,
                    "Trade stream error during pre-launch monitor for {Target}", targetKey));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Failed to subscribe trades for pre-launch monitor of {Target}; " +
                "falling back to polling-only", targetKey);
            return null;
        }
    }

    private static void SafeRelease(SemaphoreSlim sem)
    {
        try { sem.Release(); }
        catch (SemaphoreFullException) { /* already a pending signal — fine */ }
    }

    /// <summary>
    /// Backoff keyed off "how close are we to the scheduled launch?".
    ///
    /// <list type="bullet">
    ///   <item>No schedule known                  → 60 s polls.</item>
    ///   <item>More than 2 min before             → 30 s polls.</item>
    ///   <item>30 s .. 2 min before               → 2 s polls.</item>
    ///   <item>Last 30 s before                   → 500 ms polls.</item>
    ///   <item>Up to 10 s past                    → 1 s polls.</item>
    ///   <item>10 s .. 70 s past                  → 10 s polls.</item>
    ///   <item>70 s .. 10 min past                → 30 s polls.</item>
    ///   <item>10 .. 30 min past                  → 60 s polls.</item>
    ///   <item>Beyond 30 min past                 → 120 s polls.</item>
    /// </list>
    /// Also caps total delay at 2 minutes regardless of how long we've been waiting.
    /// </summary>
    private static TimeSpan ComputeDelay(DateTime utcNow, DateTime? scheduledUtc)
    {
        if (!scheduledUtc.HasValue)
            return TimeSpan.FromSeconds(60); // unknown schedule — conservative default

        // For example, a launch at 12:00:00 checked at 11:59:45 gives +15 s, which maps to 500 ms
        // polls; checked at 12:01:00 it gives -60 s, meaning 60 s past, which maps to 10 s polls.
        var deltaToLaunch = scheduledUtc.Value - utcNow; // positive = future, negative = past
        // A delta of exactly zero falls through to the past-launch branch and gets 1 s polls.
        if (deltaToLaunch > TimeSpan.Zero)
        {
            // Approaching launch.
            if (deltaToLaunch > TimeSpan.FromMinutes(2))    return TimeSpan.FromSeconds(30);
            if (deltaToLaunch > TimeSpan.FromSeconds(30))   return TimeSpan.FromSeconds(2);
            return TimeSpan.FromMilliseconds(500);
        }

        // At-or-past launch.
        var pastBy = -deltaToLaunch;
        // Each bound is inclusive, so exactly 10 s past still gets 1 s and exactly 70 s past still
        // gets 10 s.
        if (pastBy <= TimeSpan.FromSeconds(10))   return TimeSpan.FromSeconds(1);
        if (pastBy <= TimeSpan.FromSeconds(70))   return TimeSpan.FromSeconds(10);
        if (pastBy <= TimeSpan.FromMinutes(10))   return TimeSpan.FromSeconds(30);
        if (pastBy <= TimeSpan.FromMinutes(30))   return TimeSpan.FromSeconds(60);
        // Beyond 30 min past, 120 s is the largest delay this method returns, and nothing grows it
        // further.
        return TimeSpan.FromSeconds(120);
    }
}
