/*
 * Turns a REST ticker endpoint into a push stream. Subscribers register with a tracker, which
 * hands the tracked symbols to a callback. The callback starts a background poll loop when the set
 * becomes non-empty and cancels it when the set empties. Each iteration snapshots the symbols,
 * fetches all tickers, publishes the matching ones on one shared subject, then waits. A single
 * lock guards the symbol set and the cancellation source, which the callback, the loop and Dispose
 * all share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Spot.MarketData;

namespace TradeSystem.Services.Mexc.Spot.MarketData;

/// <summary>
/// MEXC Spot ticker stream via REST polling with dynamic symbol subscription tracking.
/// Polls REST API every 1 second for lists of subscribed symbols.
/// Supports multiple concurrent subscribers with RefCount logic.
/// </summary>
public sealed class MexcSpotTickerStreamService : ITickerStreamService, IDisposable
{
    /// <summary>
    /// Wait after each poll finishes, so the real spacing is one second plus the request time.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly MexcSpotTickerService _restTickerService;
    private readonly ILogger<MexcSpotTickerStreamService> _logger;
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    private readonly SymbolSubscriberTracker _tracker;
    private readonly object _lock = new();

    private CancellationTokenSource? _cts;
    private HashSet<string> _currentSymbols = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts published batches. The two fields below mark the previous rate log so LogPollCount
    /// can compute a per-interval rate.
    /// </summary>
    private long _pollCount;
    private long _lastExecutionCount;
    private DateTime _lastPollTime = DateTime.UtcNow;

    public string ExchangeId => ExchangeIds.Mexc;
    public MarketType MarketType => MarketType.Spot;
    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    public MexcSpotTickerStreamService(
        MexcSpotTickerService restTickerService,
        ILogger<MexcSpotTickerStreamService> logger)
    {
        _restTickerService = restTickerService;
        _logger = logger;

        // Symbol changes reach this service only through the callback passed here.
        _tracker = new SymbolSubscriberTracker(OnTrackedSymbolsCallback);
    }

    public ITickerSymbolSubscription RegisterSubscriber() =>
        _tracker.Register();

    private void OnTrackedSymbolsCallback(IReadOnlyCollection<string> symbols)
    {
        var newSymbols = new HashSet<string>(symbols, StringComparer.OrdinalIgnoreCase);
        lock (_lock)
        {
            var addedCount = newSymbols.Count(s => !_currentSymbols.Contains(s));
            var removedCount = _currentSymbols.Count(s => !newSymbols.Contains(s));
            _logger.LogInformation(
                "MEXC Spot ticker symbols updated: subscribers={SubscriberCount}, previous={PreviousCount}, current={CurrentCount}, added={AddedCount}, removed={RemovedCount}",
                _tracker.SubscriberCount, _currentSymbols.Count, newSymbols.Count, addedCount, removedCount);
            // The set is replaced as a whole under the lock, so the loop always copies a
            // consistent set.
            _currentSymbols = newSymbols;

            // A null _cts means no loop is running. Later updates that still carry symbols only
            // swap the set, and the running loop picks up the change on its next iteration.
            if (newSymbols.Count > 0 && _cts is null)
            {
                var cts = new CancellationTokenSource();
                _cts = cts;
                var token = cts.Token;
                // The token is captured first, so the loop keeps it after _cts is nulled. The task
                // is discarded, so the loop must catch its own exceptions.
                _ = Task.Run(() => PollLoop(token), token);
            }
            else if (newSymbols.Count == 0 && _cts is not null)
            {
                // Nulling _cts lets the next non-empty update start a fresh loop.
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }
    }

    private async Task PollLoop(CancellationToken token)
    {
        _logger.LogInformation("MEXC Spot ticker poll loop started with interval {IntervalMs}ms", (int)PollInterval.TotalMilliseconds);

        try
        {
            while (!token.IsCancellationRequested)
            {
                HashSet<string>? symbolsToWatch;
                lock (_lock)
                {
                    // Also ends the loop when Dispose has cleared the set between cancellation
                    // checks.
                    if (_currentSymbols.Count == 0)
                        break;
                    // Copied so the lock is not held while the HTTP call is awaited.
                    symbolsToWatch = new HashSet<string>(_currentSymbols, StringComparer.OrdinalIgnoreCase);
                }

                try
                {
                    var tickers = await _restTickerService.GetTickers(token);
                    var filtered = new List<TickerData>(symbolsToWatch.Count);
                    foreach (var ticker in tickers)
                    {
                        if (symbolsToWatch.Contains(ticker.Symbol))
                            filtered.Add(ticker);
                    }

                    // Empty results are neither published nor counted, so the logged rate reflects
                    // only emissions.
                    if (filtered.Count > 0)
                    {
                        Interlocked.Increment(ref _pollCount);
                        LogPollCount(filtered.Count);
                        _subject.OnNext(filtered);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // The loop falls through to the delay, so a failed poll is retried about one
                    // second later.
                    _logger.LogWarning(ex, "Error polling MEXC Spot tickers");
                    // Continue polling despite errors
                }

                // Cancellation here throws and is caught by the outer handler, ending the loop
                // quietly.
                await Task.Delay(PollInterval, token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _logger.LogInformation("MEXC Spot ticker poll loop stopped");
        }
    }

    private void LogPollCount(int itemCount)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastPollTime).TotalSeconds;
        // Logs at most once per 10 seconds. Earlier calls return without touching the counters.
        if (elapsed < 10.0) return;

        var pollCount = Interlocked.Read(ref _pollCount);
        // E.g. 10 new polls over 10.2 seconds gives a rate of about 0.98 per second.
        var rate = (pollCount - _lastExecutionCount) / elapsed;
        _lastExecutionCount = pollCount;
        _lastPollTime = now;

        int symbolCount;
        var subscriberCount = _tracker.SubscriberCount;
        lock (_lock)
        {
            symbolCount = _currentSymbols.Count;
        }

        _logger.LogInformation(
            "MEXC Spot ticker polling: rate={Rate}/s, total={PollCount}, items={ItemCount}, symbols={SymbolCount}, subscribers={SubscriberCount}",
            rate,
            pollCount,
            itemCount,
            symbolCount,
            subscriberCount);
    }

    public void Dispose()
    {
        _logger.LogInformation("Disposing MEXC Spot ticker stream service");
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _currentSymbols.Clear();
        }
        // Completing the subject signals end of stream to current observers before it is disposed.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
