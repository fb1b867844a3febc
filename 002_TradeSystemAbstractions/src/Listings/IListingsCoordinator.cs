using System;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Listings;

namespace TradeSystem.Abstractions.Listings;

/// <summary>
/// Refreshes the listings cache in the background.
/// Subscribe to <see cref="Changes"/> for push notifications when the cache is updated.
/// </summary>
public interface IListingsCoordinator
{
    /// <summary>Emits the listings whose cache row was updated by the coordinator.</summary>
    IObservable<ListingChange> Changes { get; }

    /// <summary>
    /// Starts the background refresh. Changes reports only rows this coordinator updated, so writes
    /// made directly through the repository do not appear there.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);
}
