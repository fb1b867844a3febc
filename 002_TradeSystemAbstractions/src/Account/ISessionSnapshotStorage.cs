/*
 * Stores balance snapshots: loads them all, saves one, removes one exchange and market pair, or
 * clears everything.
 */
using System.Collections.Generic;

namespace TradeSystem.Abstractions.Account;

public interface ISessionSnapshotStorage
{
    Task<IReadOnlyList<BalanceSnapshot>> Load();
    Task Save(BalanceSnapshot snapshot);
    Task Remove(string exchangeId, string marketType);
    Task Clear();
}
