/*
 * Async store of impulse events: added in ranges, loaded since a UTC time, pruned before a cutoff,
 * or cleared.
 */
using TradeSystem.Core.Impulses;

namespace TradeSystem.Abstractions.Impulses;

public interface IImpulseHistoryStorage
{
    Task Initialize();
    Task AddRange(IReadOnlyList<ImpulseEvent> events);
    Task<IReadOnlyList<ImpulseEvent>> LoadSince(DateTime fromUtc);
    Task<int> PruneOlderThan(DateTime cutoffUtc);
    Task Clear();
}
