using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TradeSystem.Core.UserData;

/// <summary>
/// Drives a forward-cursor paginated walk over an exchange adapter's fill
/// history without the caller having to manage the loop. Starts at
/// cursor null, fetches a page, feeds the returned NextCursor back in,
/// and repeats until the adapter returns null NextCursor (meaning this is
/// the chronologically last page) or the supplied CancellationToken fires.
///
/// Why a dedicated helper: every consumer that wants complete history
/// needs the same loop, the same error handling, the same cancellation
/// semantics. Centralising here keeps each consumer a single await.
///
/// Transient-error tolerance: a rate-limit burst or a brief network glitch
/// shouldn't abort a long walk. On any exception from the fetch
/// callable the paginator retries the current cursor up to
/// <see cref="MaxAttemptsPerCursor"/> times with exponential back-off
/// (500ms, then 1s). Only after exhausting retries does it halt. Callers
/// can inspect <see cref="ForwardPaginationResult.FailedCursor"/> +
/// <see cref="ForwardPaginationResult.LastError"/> to decide whether to
/// resume later.
///
/// Cancellation: the token is checked between pages and passed to the
/// fetch callable and the back-off delays.
/// </summary>
public static class ForwardTradeHistoryPaginator
{
    private const int MaxAttemptsPerCursor = 3;
    private static readonly TimeSpan[] RetryBackoff =
    {
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
    };

    /// <summary>
    /// Walk forward from the earliest available fill to the latest. The
    /// <paramref name="fetchPage"/> callable is expected to wrap the
    /// adapter's <c>IUserExchange.GetTradeHistoryForwardAsync</c> —
    /// adapters handle venue-specific start-timestamp defaults via this
    /// path.
    /// </summary>
    public static async Task<ForwardPaginationResult> LoadAllAsync(
        Func<string?, CancellationToken, Task<ForwardPaginationPage>> fetchPage,
        CancellationToken cancellationToken = default)
    {
        var accumulated = new List<IUserTrade>();
        string? currentCursor = null;
        int pagesLoaded = 0;

        while (true)
        {
            // Checked before each page so a cancelled token ends the walk by throwing, not by
            // returning a partial result.
            cancellationToken.ThrowIfCancellationRequested();

            ForwardPaginationPage? page;
            Exception? lastError;
            (page, lastError) = await FetchWithRetriesAsync(fetchPage, currentCursor, cancellationToken);

            // A null page means retries ran out for this cursor. Fills from earlier pages are
            // still returned, and FailedCursor is the cursor to resume from, which is null if the
            // very first page failed.
            if (page == null)
            {
                // All retries exhausted — halt with the error surfaced so the
                // caller can decide whether to resume or abort.
                return new ForwardPaginationResult
                {
                    Fills = accumulated,
                    PagesLoaded = pagesLoaded,
                    IsComplete = false,
                    FailedCursor = currentCursor,
                    LastError = lastError,
                };
            }

            pagesLoaded++;
            // Fills are appended in page order, so Fills keeps cursor-walk order; nothing here
            // removes duplicates if an adapter repeats fills across pages.
            accumulated.AddRange(page.Fills);

            if (page.NextCursor is null)
            {
                // Adapter's signal: no further pages. Walk complete.
                return new ForwardPaginationResult
                {
                    Fills = accumulated,
                    PagesLoaded = pagesLoaded,
                    IsComplete = true,
                };
            }

            // Termination rests on the adapter eventually returning a null NextCursor; a cursor
            // that repeats keeps the loop running until cancellation.
            currentCursor = page.NextCursor;
        }
    }

    /// <summary>
    /// Invoke <paramref name="fetchPage"/> with up to
    /// <see cref="MaxAttemptsPerCursor"/> attempts, sleeping between
    /// retries per <see cref="RetryBackoff"/>. Returns either a page on
    /// success or null + the last exception on failure. Cancellation
    /// exceptions are propagated immediately without retry.
    /// </summary>
    private static async Task<(ForwardPaginationPage? Page, Exception? LastError)> FetchWithRetriesAsync(
        Func<string?, CancellationToken, Task<ForwardPaginationPage>> fetchPage,
        string? cursor,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;

        for (var attempt = 0; attempt < MaxAttemptsPerCursor; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var page = await fetchPage(cursor, cancellationToken);
                return (page, null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // No delay after the final attempt; the loop is about to return the failure, so
                // sleeping would only postpone the result.
                if (attempt < MaxAttemptsPerCursor - 1)
                {
                    // RetryBackoff is indexed by attempt, which here is at most
                    // MaxAttemptsPerCursor - 2, so with three attempts only the 500ms and 1s
                    // entries are used; raising MaxAttemptsPerCursor beyond RetryBackoff.Length +
                    // 1 would index past the array.
                    await Task.Delay(RetryBackoff[attempt], cancellationToken);
                }
            }
        }

        // Reached only when every attempt threw; lastError is then the exception from the final
        // attempt.
        return (null, lastError);
    }
}
