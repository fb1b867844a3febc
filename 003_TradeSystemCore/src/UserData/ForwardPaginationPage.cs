using System;
using System.Collections.Generic;

namespace TradeSystem.Core.UserData;

/// <summary>
/// A single page of results from a forward-cursor pagination walk. Returned
/// by the per-adapter fetch callable that <see cref="ForwardTradeHistoryPaginator"/>
/// consumes.
///
/// <see cref="NextCursor"/> is an opaque per-venue cursor. Encoded as string
/// so callers don't need to know the native cursor type. Null NextCursor
/// signals this is the chronologically last page — no further fetches needed.
/// </summary>
public sealed class ForwardPaginationPage
{
    /// <summary>Fills in this page.</summary>
    public IReadOnlyList<IUserTrade> Fills { get; init; } = Array.Empty<IUserTrade>();

    /// <summary>
    /// Cursor to pass as the next call's `cursor` argument. Null means this
    /// page is the chronologically last — the walk is complete.
    /// </summary>
    public string? NextCursor { get; init; }
}
