/*
 * Async store of flip signals and lead-win records: signals are upserted, loaded since a UTC time
 * and pruned by a cutoff.
 */
using TradeSystem.Core.Flip;

namespace TradeSystem.Abstractions.Flip;

public interface IFlipHistoryStorage
{
    Task Initialize();
    Task Upsert(IReadOnlyList<FlipSignal> signals);
    Task<IReadOnlyList<FlipSignal>> LoadSince(DateTime fromUtc);
    Task<int> PruneOlderThan(DateTime cutoffUtc);
    Task AddLeadWins(IReadOnlyList<FlipLeadWin> wins);
    Task<IReadOnlyList<FlipLeadWin>> LoadLeadStats();
    Task Clear();
}
