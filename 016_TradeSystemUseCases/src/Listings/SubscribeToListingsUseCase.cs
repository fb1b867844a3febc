using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Listings;

namespace TradeSystem.UseCases.Listings;

/// <summary>
/// Thin pass-through that subscribes to the
/// <see cref="IListingsCoordinator.Changes"/> observable.
///
/// <para>
/// This use case has no business logic of its own — its purpose is to keep
/// consumers of listings data decoupled from the
/// <see cref="IListingsCoordinator"/> interface and from coordinator
/// implementation details. Consumers see only
/// <see cref="ListingChange"/>s in the domain model.
/// </para>
/// </summary>
public sealed class SubscribeToListingsUseCase
{
    /// <summary>
    /// Held as is; Execute hands out the coordinator's own observable without wrapping it.
    /// </summary>
    private readonly IListingsCoordinator _coordinator;

    public SubscribeToListingsUseCase(IListingsCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    /// <summary>
    /// Get the stream of listing changes.
    /// </summary>
    public IObservable<ListingChange> Execute() => _coordinator.Changes;
}
