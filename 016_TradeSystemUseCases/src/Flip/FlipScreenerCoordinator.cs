/*
 * Runs one flip-screener engine shared by all open panels. It counts attached panels under a
 * single lock, and ApplyRunStateLocked starts or stops the engine as that count moves between zero
 * and positive. New settings go straight to a running engine. A rebuild through
 * RefreshUniverseAsync happens only when the leader, follower, turnover or pair-count settings
 * change; it builds pairs off the lock and hands them over only if the same engine instance is
 * still running. Lead-win counters survive a stop by moving into a carried list that the next
 * DrainLeadWins returns first. Methods ending in Locked expect the caller to hold sync.
 */
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;

namespace TradeSystem.UseCases.Flip;

/// <summary>
/// Owns the FlipScreener engine: rebuilds pairs from settings + supported exchanges,
/// runs while a panel is open, stops when all panels are closed.
/// </summary>
public sealed partial class FlipScreenerCoordinator : IDisposable
{
    private static readonly TimeSpan RebuildInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan DiagnosticsInterval = TimeSpan.FromSeconds(30);

    private readonly ITopOfBookFeedFactory feedFactory;
    private readonly IServerTimeSynchronizerProvider clocks;
    private readonly FlipUniverseBuilder universeBuilder;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<FlipScreenerCoordinator> logger;
    /// <summary>
    /// Exposed as Signals. Dispose completes and disposes it, so subscribers see OnCompleted when
    /// the coordinator goes away.
    /// </summary>
    private readonly Subject<FlipSignalEvent> signals = new Subject<FlipSignalEvent>();
    /// <summary>
    /// Guards panelCount, settings, engine, the timers, the rebuild cancellation source and
    /// carriedLeadWins.
    /// </summary>
    private readonly object sync = new object();

    private IDisposable? engineSubscription;
    private FlipEngine? engine;
    private int panelCount;
    private Timer? rebuildTimer;
    private Timer? diagnosticsTimer;
    private CancellationTokenSource? rebuildCancellation;
    private bool disposed;
    /// <summary>
    /// Starts empty, and BuildConfigKey always contains "|f:", so the first ApplySettings call that
    /// finds a running engine always triggers a pair rebuild.
    /// </summary>
    private string lastConfigKey = string.Empty;
    private FlipSettings settings = new FlipSettings();
    // Lead-wins drained from a stopped engine; handed out by the next DrainLeadWins call.
    private readonly List<FlipLeadWin> carriedLeadWins = new List<FlipLeadWin>();

    public FlipScreenerCoordinator(
        ITopOfBookFeedFactory feedFactory,
        IServerTimeSynchronizerProvider clocks,
        FlipUniverseBuilder universeBuilder,
        ILoggerFactory loggerFactory)
    {
        this.feedFactory = feedFactory;
        this.clocks = clocks;
        this.universeBuilder = universeBuilder;
        this.loggerFactory = loggerFactory;
        this.logger = loggerFactory.CreateLogger<FlipScreenerCoordinator>();
    }

    public IObservable<FlipSignalEvent> Signals => signals;

    public FlipSettings Settings
    {
        get { lock (sync) return settings; }
    }

    public FlipEngineDiagnostics? Diagnostics
    {
        // Null while no engine runs. The engine is queried while the lock is held, so StopLocked
        // cannot dispose it in the middle of the call.
        get { lock (sync) return engine?.GetDiagnostics(); }
    }

    public bool IsRunning
    {
        get { lock (sync) return engine != null; }
    }

    /// <summary>
    /// Resolves the leader exchange a follower's price currently tracks and that leader's latest
    /// reference price. Returns false when no engine is running or the follower has no current pair.
    /// </summary>
    public bool TryGetLeaderReference(string followerExchangeId, string followerSymbol, out string leaderExchangeId, out decimal price)
    {
        // Only the engine reference is read under the lock. The lookup runs outside it, so a slow
        // lookup does not block panel or settings changes.
        FlipEngine? currentEngine;
        lock (sync)
            currentEngine = engine;
        if (currentEngine == null)
        {
            leaderExchangeId = string.Empty;
            price = 0m;
            return false;
        }
        return currentEngine.TryGetLeaderReference(followerExchangeId, followerSymbol, out leaderExchangeId, out price);
    }

    /// <summary>
    /// Drains the engine's lead-win counters together with any carried over from a stopped engine.
    /// </summary>
    public IReadOnlyList<FlipLeadWin> DrainLeadWins()
    {
        lock (sync)
        {
            // Carried wins come first, then the live engine's. The carried list is cleared so each
            // win is handed out once. With nothing carried, the engine's list is returned as is.
            IReadOnlyList<FlipLeadWin> live = engine?.DrainLeadWins() ?? Array.Empty<FlipLeadWin>();
            if (carriedLeadWins.Count == 0)
                return live;
            List<FlipLeadWin> combined = new List<FlipLeadWin>(carriedLeadWins);
            combined.AddRange(live);
            carriedLeadWins.Clear();
            return combined;
        }
    }

    /// <summary>Exchanges that can actually supply top-of-book for FlipScreener.</summary>
    public IReadOnlyList<string> SupportedExchanges { get { return feedFactory.GetSupportedExchanges(MarketType.Spot); } }

    /// <summary>Panel opened — start tracking if any panel is now visible (all panels share one engine).</summary>
    public void PanelAttached()
    {
        lock (sync)
        {
            panelCount++;
            ApplyRunStateLocked();
        }
    }

    /// <summary>Panel closed — stop all engine connections once no panel remains.</summary>
    public void PanelDetached()
    {
        lock (sync)
        {
            // Clamped at zero so that an extra detach cannot leave a negative count, which would
            // then need more than one attach to restart the engine.
            panelCount = Math.Max(0, panelCount - 1);
            ApplyRunStateLocked();
        }
    }

    /// <summary>Applies new settings; restarts connections and rebuilds pairs as needed.</summary>
    public void ApplySettings(FlipSettings settings)
    {
        // Read before taking the lock. After Dispose the call is ignored.
        if (disposed)
            return;
        lock (sync)
        {
            this.settings = settings;
            // Runs first, so an engine with open panels is started before the settings are pushed.
            // With no panels the engine is stopped, engine is null and the method returns.
            ApplyRunStateLocked();
            if (engine == null)
                return;
            engine.ApplySettings(settings);
            string key = BuildConfigKey();
            if (!string.Equals(key, lastConfigKey, StringComparison.Ordinal))
            {
                lastConfigKey = key;
                // Fire-and-forget, because RefreshUniverseAsync handles its own exceptions. Its
                // synchronous part runs here while sync is still held; this works because a C#
                // lock (Monitor) is reentrant on the same thread.
                _ = RefreshUniverseAsync();
            }
        }
    }

    private string BuildConfigKey()
    {
        // Example: AutoLeader false, leader "Bybit" and followers ["OKX", "okx", ""] give
        // "l:Bybit|f:OKX|", followed by the two turnover bounds and MaxPairs. In auto mode the
        // leader id is still appended after "auto".
        return (settings.AutoLeader ? "auto" : "l:") + settings.LeaderExchangeId
               + "|f:" + string.Join(",", CanonicalFollowerIds(settings.FollowerExchangeIds))
               + "|" + settings.MinFollowerTurnoverUsd
               + "|" + settings.MaxFollowerTurnoverUsd
               + "|" + settings.MaxPairs;
    }

    /// <summary>
    /// A null list becomes empty. Empty ids are dropped and duplicates are removed
    /// case-insensitively, keeping the first spelling and the original order.
    /// </summary>
    private static List<string> CanonicalFollowerIds(List<string> ids)
    {
        List<string> result = new List<string>();
        foreach (string id in ids ?? new List<string>())
        {
            if (!string.IsNullOrEmpty(id) && !result.Contains(id, StringComparer.OrdinalIgnoreCase))
                result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// Starts the engine while at least one panel is attached; stops it once none remain.
    /// </summary>
    private void ApplyRunStateLocked()
    {
        if (disposed)
            return;
        if (panelCount <= 0)
        {
            StopLocked();
            return;
        }
        // An engine that is already running is left as it is. New settings reach it through
        // ApplySettings instead.
        if (engine == null)
        {
            StartLocked();
        }
    }

    /// <summary>
    /// Every field is nulled after disposal, so a repeat call does nothing.
    /// </summary>
    private void StopLocked()
    {
        rebuildTimer?.Dispose();
        rebuildTimer = null;
        diagnosticsTimer?.Dispose();
        diagnosticsTimer = null;
        // Cancelling stops any pair build that is in flight. RefreshUniverseAsync swallows the
        // resulting OperationCanceledException.
        rebuildCancellation?.Cancel();
        rebuildCancellation?.Dispose();
        rebuildCancellation = null;
        if (engine != null)
        {
            engineSubscription?.Dispose();
            engineSubscription = null;
            // Lead-wins are drained before the engine is disposed so they are not lost.
            // DrainLeadWins hands them out later.
            carriedLeadWins.AddRange(engine.DrainLeadWins());
            engine.Dispose();
            engine = null;
            logger.LogInformation("Flip-screener остановлен.");
        }
    }

    private async Task RefreshUniverseAsync()
    {
        FlipEngine? builtForEngine;
        FlipSettings currentSettings;
        List<string> supported;
        List<string> followers;
        CancellationToken token;
        // Snapshot taken under the lock, with copies of the supported and follower lists, so the
        // build itself runs without holding sync.
        lock (sync)
        {
            builtForEngine = engine;
            // With no cancellation source the build cannot be cancelled.
            token = rebuildCancellation?.Token ?? CancellationToken.None;
            currentSettings = settings;
            supported = new List<string>(SupportedExchanges);
            followers = CanonicalFollowerIds(settings.FollowerExchangeIds);
        }
        // With no running engine there is nothing to feed pairs to.
        if (builtForEngine == null)
            return;
        try
        {
            IReadOnlyList<FlipInstrumentPair> pairs = await universeBuilder
                .Build(currentSettings, supported, followers, token)
                .ConfigureAwait(false);
            lock (sync)
            {
                // Discard if the engine was replaced (stopped+started or config changed) meanwhile.
                if (!ReferenceEquals(engine, builtForEngine))
                    return;
                builtForEngine.SetPairs(pairs);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are only logged, because callers discard the task. The engine keeps
            // whatever pairs it already had.
            logger.LogError(ex, "Flip-screener: не удалось построить набор пар.");
        }
    }

    private void LogStats()
    {
        // Catches everything because it runs from a timer callback, where an unhandled exception
        // would terminate the process.
        try
        {
            FlipEngine? currentEngine;
            lock (sync)
                currentEngine = engine;
            currentEngine?.LogStats();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Flip-screener diagnostics failed.");
        }
    }

    public void Dispose()
    {
        if (disposed)
            return;
        // Set before the lock, so later ApplySettings and ApplyRunStateLocked calls stop acting.
        // StopLocked then drains and disposes the engine.
        disposed = true;
        lock (sync)
            StopLocked();
        signals.OnCompleted();
        signals.Dispose();
    }

    private void OnRebuildTimer(object? state)
    {
        // The task is discarded because RefreshUniverseAsync logs its own failures.
        _ = RefreshUniverseAsync();
    }

    private void OnDiagnosticsTimer(object? state)
    {
        LogStats();
    }
}
