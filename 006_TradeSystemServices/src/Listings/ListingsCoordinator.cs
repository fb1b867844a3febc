/*
 * Keeps a listing repository in step with exchange announcement sources and republishes each
 * persisted change through Changes. StartAsync initializes the repository, purges rows of
 * exchanges that no source names any more and prunes rows past the retention span. It then seeds
 * each source's current snapshot, deletes rows missing from that snapshot and subscribes to the
 * source's change stream. Each incoming change is written as an upsert or delete before it is
 * published. An hourly timer repeats the age prune until Dispose stops the timer, drops the
 * subscriptions, cancels pending work and completes Changes.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Listings;

namespace TradeSystem.Services.Listings;

public sealed class ListingsCoordinator : IListingsCoordinator
{
    /// <summary>
    /// Used both by the startup prune and by every cleanup tick; a tick at noon removes rows older
    /// than noon thirty days earlier.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    /// <summary>
    /// Serves as both period and first delay, so the first timed prune runs an hour after start.
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);

    private readonly IListingAnnouncementSourceFactory _sourceFactory;
    private readonly IListingRepository _repository;
    private readonly ILogger<ListingsCoordinator>? _logger;

    private readonly Subject<ListingChange> _changes = new();
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// Cancelled in Dispose. Every repository and source call after initialization uses this token
    /// rather than the caller's, so only disposal cancels seeding and later writes.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Timer? _cleanupTimer;
    private bool _startAttempted;
    private bool _isDisposed;

    public IObservable<ListingChange> Changes => _changes;

    public ListingsCoordinator(
        IListingAnnouncementSourceFactory sourceFactory,
        IListingRepository repository,
        ILoggerFactory? loggerFactory = null)
    {
        _sourceFactory = sourceFactory;
        _repository = repository;
        _logger = loggerFactory?.CreateLogger<ListingsCoordinator>();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Start runs at most once: the flag is set before any await, so a second call returns at
        // once, even if the first one threw.
        if (_startAttempted)
        {
            return;
        }
        _startAttempted = true;

        // Only this step observes the caller's token. A failure here propagates out and leaves the
        // coordinator with no subscriptions and no timer.
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);

        var sources = _sourceFactory.GetSupportedSources();
        _logger?.LogInformation("Listings coordinator starting with {Count} source(s)", sources.Count);

        // An exchange configured for several market types appears once here; rows of exchanges
        // outside this list are purged.
        var configuredExchangeIds = sources.Select(k => k.ExchangeId).Distinct().ToList();
        // Purge and prune failures are only logged, so startup goes on even if stale rows remain.
        try
        {
            var removed = await _repository.PurgeExchangesNotInAsync(configuredExchangeIds, _cts.Token).ConfigureAwait(false);
            if (removed > 0)
            {
                _logger?.LogInformation("Purged {Removed} stale listing rows from removed exchanges", removed);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to purge stale listings from removed exchanges");
        }

        try
        {
            var cutoff = DateTime.UtcNow - Retention;
            var removedOld = await _repository.PruneOlderThanAsync(cutoff, _cts.Token).ConfigureAwait(false);
            if (removedOld > 0)
            {
                _logger?.LogInformation("Pruned {Removed} listing rows older than 30 days on startup", removedOld);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to prune old listings on startup");
        }

        foreach (var (exchangeId, marketType) in sources)
        {
            var source = _sourceFactory.Get(exchangeId, marketType);
            if (source == null)
            {
                continue;
            }

            try
            {
                var current = await source.GetCurrentAsync(_cts.Token).ConfigureAwait(false);
                if (current.Count > 0)
                {
                    await _repository.UpsertAsync(current, _cts.Token).ConfigureAwait(false);
                }

                // The snapshot's symbols are the keys kept for this exchange and market. With an
                // empty snapshot the upsert above is skipped, but this delete still runs with an
                // empty list.
                var knownKeys = current.Select(a => a.Symbol.Value).ToList();
                var removedCount = await _repository.DeleteMissingForExchangeMarketAsync(
                    exchangeId,
                    marketType,
                    knownKeys,
                    _cts.Token).ConfigureAwait(false);
                _logger?.LogInformation(
                    "Seeded {Count} listings for {Exchange}/{Market} and removed {Removed} stale rows",
                    exchangeId,
                    marketType,
                    current.Count,
                    removedCount);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to seed listings for {Exchange}/{Market}", exchangeId, marketType);
            }

            // Subscribing happens even when seeding failed, so live changes still arrive. Once the
            // error handler has run, the stream is not resubscribed here.
            _subscriptions.Add(source.Changes.Subscribe(OnChange, ex =>
            {
                _logger?.LogError(ex, "Listing announcement stream failed for {Exchange}/{Market}", exchangeId, marketType);
            }));
        }

        // Both the due time and the period are CleanupInterval; each tick only starts an async
        // prune and returns.
        _cleanupTimer = new Timer(_ => OnCleanupTick(), null, CleanupInterval, CleanupInterval);
        _logger?.LogInformation("Listings cleanup started");
    }

    private void OnChange(ListingChange change)
    {
        if (_isDisposed)
        {
            return;
        }
        // Handling is started without awaiting, so work for successive changes can overlap.
        // HandleChangeAsync catches its own exceptions, so none escape the discarded task.
        _ = HandleChangeAsync(change);
    }

    private async Task HandleChangeAsync(ListingChange change)
    {
        try
        {
            var listing = change.Listing;
            _logger?.LogInformation(
                "Listing {Kind}: {Exchange} {Symbol} {Market} status={Status}{PrevStatus}, launch={Launch}, firstSeenLive={FirstLive}, source={Source}",
                change.Kind,
                listing.ExchangeId,
                listing.Symbol.Value,
                listing.MarketType,
                listing.Status,
                change.PreviousStatus is { } prev ? $" (was {prev})" : string.Empty,
                listing.ScheduledLaunchAt?.ToString("O") ?? "n/a",
                listing.FirstSeenLiveAt?.ToString("O") ?? "n/a",
                listing.Source);

            // A Removed change deletes the stored row; every other change upserts it.
            if (change.Kind != ListingChangeKind.Removed)
            {
                await _repository.UpsertAsync(new[] { change.Listing }, _cts.Token).ConfigureAwait(false);
            }
            else
            {
                await _repository.DeleteAsync(listing.ExchangeId, listing.Symbol, listing.MarketType, _cts.Token).ConfigureAwait(false);
            }

            // Publishing comes after the write, so a change whose write fails is logged and never
            // reaches subscribers.
            _changes.OnNext(change);
        }
        catch (OperationCanceledException) { /* ignore */ }
        catch (Exception ex)
        {
            // Cancellation, which Dispose triggers through _cts, is swallowed above. Any other
            // failure drops the change after this log.
            _logger?.LogError(ex, "Failed to persist listing change for {Exchange}/{Symbol}/{Market}",
                change.Listing.ExchangeId, change.Listing.Symbol, change.Listing.MarketType);
        }
    }

    private void OnCleanupTick()
    {
        // Stops new prunes from starting once Dispose has set the flag, even if the timer still
        // fires.
        if (_isDisposed)
        {
            return;
        }
        _ = RunCleanupAsync();
    }

    private async Task RunCleanupAsync()
    {
        try
        {
            var cutoff = DateTime.UtcNow - Retention;
            var removed = await _repository.PruneOlderThanAsync(cutoff, _cts.Token).ConfigureAwait(false);
            if (removed > 0)
            {
                _logger?.LogInformation("Pruned {Removed} listing rows older than 30 days", removed);
            }
        }
        catch (OperationCanceledException) { /* ignore */ }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Listings cleanup failed");
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }
        // Order matters: the timer and source subscriptions go first so no new work starts.
        // Cancelling _cts then signals in-flight repository calls, and only then is Changes
        // completed for subscribers.
        _isDisposed = true;
        _cleanupTimer?.Dispose();
        _subscriptions.Dispose();
        _cts.Cancel();
        _cts.Dispose();
        _changes.OnCompleted();
        _changes.Dispose();
    }
}
