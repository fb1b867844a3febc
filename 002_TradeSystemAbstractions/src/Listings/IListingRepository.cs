using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;

namespace TradeSystem.Abstractions.Listings;

/// <summary>
/// Persistence for the listings cache. One row per (exchange, market type, symbol) holding the current
/// contents of the listing plus the parsed announcement result.
/// </summary>
public interface IListingRepository : IDisposable
{
    /// <summary>
    /// Prepares the store. Rows are unique per exchange, market type and symbol, and every other
    /// member works on those rows.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>Returns all cached listings matching the filter.</summary>
    Task<IReadOnlyList<Listing>> GetAllAsync(ListingFilter filter, CancellationToken cancellationToken);

    /// <summary>
    /// Looks up a listing by the same three-part key that makes a row unique.
    /// </summary>
    Task<Listing> GetAsync(string exchangeId, Symbol symbol, MarketType marketType, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a batch. Since a row is unique per exchange, market type and symbol, a listing whose
    /// key already exists replaces that row instead of adding a second one.
    /// </summary>
    Task UpsertAsync(IReadOnlyList<Listing> listings, CancellationToken cancellationToken);

    /// <summary>Deletes rows older than the given UTC cutoff. Returns the number of deleted records.</summary>
    Task<int> PruneOlderThanAsync(DateTime cutoffUtc, CancellationToken cancellationToken);

    /// <summary>Deletes rows whose exchange is not in the supplied list of currently supported exchanges.
    /// Returns deleted count.</summary>
    Task<int> PurgeExchangesNotInAsync(IReadOnlyList<string> supportedExchangeIds, CancellationToken cancellationToken);

    /// <summary>Deletes the row with this key, if there is one.</summary>
    Task DeleteAsync(string exchangeId, Symbol symbol, MarketType marketType, CancellationToken cancellationToken);

    /// <summary>Deletes cached listings for the given (exchange, marketType) pair whose symbol is not present
    /// in <paramref name="presentSymbols"/>. Returns the number of deleted rows.</summary>
    Task<int> DeleteMissingForExchangeMarketAsync(string exchangeId, MarketType marketType, IReadOnlyCollection<string> presentSymbols, CancellationToken cancellationToken);
}
