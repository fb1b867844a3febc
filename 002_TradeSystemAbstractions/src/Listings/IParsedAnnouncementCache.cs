using System.Threading;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Listings;

/// <summary>
/// Persistent cache for parsed announcements, keyed by the announcement URL.
/// </summary>
public interface IParsedAnnouncementCache
{
    /// <summary>
    /// Prepares the cache store. Entries are keyed by source URL.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>Returns the cached entry for the URL.</summary>
    Task<ParsedAnnouncementCacheEntry> GetAsync(string sourceUrl, CancellationToken cancellationToken);

    /// <summary>
    /// The key is the source URL, so upserting an entry for a URL already present replaces the
    /// earlier entry.
    /// </summary>
    Task UpsertAsync(ParsedAnnouncementCacheEntry entry, CancellationToken cancellationToken);
}

/// <summary>
/// Failures have their own values, so a failed fetch or parse can be cached like a success. The
/// numbers are explicit so stored values keep their meaning.
/// </summary>
public enum ParsedAnnouncementStatus
{
    Ok = 0,
    FetchFailed = 1,
    ParseFailed = 2,
}
