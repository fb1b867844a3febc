using System;
using System.Collections.Generic;

namespace TradeSystem.Core.UserData;

/// <summary>
/// Cumulative result of a forward-cursor walk via
/// <see cref="ForwardTradeHistoryPaginator.LoadAllAsync"/>. Carries the
/// fills collected so far, the cursor position on which the walker
/// stopped, and (on failure) the error that triggered the halt.
/// </summary>
public sealed class ForwardPaginationResult
{
    /// <summary>Every fill collected across all pages, in cursor-walk order.</summary>
    public IReadOnlyList<IUserTrade> Fills { get; init; } = Array.Empty<IUserTrade>();

    /// <summary>How many pages were fetched successfully.</summary>
    public int PagesLoaded { get; init; }

    /// <summary>
    /// True when the walker exhausted the cursor naturally (the adapter
    /// returned <see cref="ForwardPaginationPage.NextCursor"/> = null on the
    /// final page). False when the walk halted due to repeated failures —
    /// see <see cref="LastError"/>.
    /// </summary>
    public bool IsComplete { get; init; }

    /// <summary>
    /// Last cursor for which the adapter was attempted. When the walk halts
    /// mid-way, this is the cursor that failed — a future call can resume
    /// from here. Null on a clean completion.
    /// </summary>
    public string? FailedCursor { get; init; }

    /// <summary>Exception from the final retry attempt, or null on a clean completion.</summary>
    public Exception? LastError { get; init; }
}
