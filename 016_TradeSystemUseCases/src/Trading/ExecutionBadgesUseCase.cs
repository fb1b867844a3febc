/*
 * Records trade fills as per-price execution badges and keeps them in one tracker per exchange,
 * market and symbol. Trackers are created lazily under a lock. Each new tracker gets a persistence
 * handler on its EntryChanged event and starts a background load of stored entries.
 * ProcessExecutionReport filters reports and adds fills to a tracker. GetBadges turns a tracker's
 * entries into display badges, and DismissBadge forwards to the tracker. The lock covers only the
 * dictionary, so every tracker call runs after the lock is released.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Render.Abstractions.OrderBook.Models;
using TradeSystem.Abstractions.Persistence;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Manages per-level execution badge accumulation for order books.
/// Processes <see cref="IExecutionReport"/> events and provides accumulated execution
/// data per price level for rendering on the order book.
/// </summary>
public sealed class ExecutionBadgesUseCase
{
    private readonly IExecutionBadgeStorage _storage;
    private readonly ILogger<ExecutionBadgesUseCase> _logger;
    /// <summary>
    /// Plain Dictionary, so every read and write goes through _syncRoot; 8 is only the initial
    /// capacity.
    /// </summary>
    private readonly Dictionary<string, ExecutionBadgeTracker> _trackers = new(8);
    private readonly object _syncRoot = new();

    public ExecutionBadgesUseCase(IExecutionBadgeStorage storage, ILogger<ExecutionBadgesUseCase> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    /// <summary>
    /// Gets or creates a tracker for the given symbol/market/exchange combination.
    /// Automatically subscribes the tracker to persist changes asynchronously.
    /// </summary>
    public ExecutionBadgeTracker GetOrCreateTracker(string exchangeId, MarketType marketType, string symbol)
    {
        // For exchange "X", a market type and symbol "ABC" the key is "X|<marketType>|ABC".
        var key = MakeKey(exchangeId, marketType, symbol);

        lock (_syncRoot)
        {
            // The subscription and the load happen only on first creation, so each tracker has
            // exactly one persistence handler and one load.
            if (!_trackers.TryGetValue(key, out var tracker))
            {
                tracker = new ExecutionBadgeTracker();
                // The tracker is stored and returned before the load finishes, so callers may see
                // it empty or partly filled until LoadEntries runs.
                _trackers[key] = tracker;
                
                // Subscribe to changes for persistence
                tracker.EntryChanged += (entry, isRemoved) => _ = PersistEntryAsync(exchangeId, marketType, symbol, entry, isRemoved);

                // Load persisted entries in background
                _ = LoadTrackerAsync(tracker, exchangeId, marketType, symbol);
            }

            return tracker;
        }
    }

    /// <summary>
    /// Loads persisted entries into the tracker.
    /// </summary>
    private async Task LoadTrackerAsync(
        ExecutionBadgeTracker tracker,
        string exchangeId,
        MarketType marketType,
        string symbol)
    {
        try
        {
            // ConfigureAwait(false) lets LoadEntries run on a pool thread rather than the caller's
            // context.
            var entries = await _storage.Load(exchangeId, marketType, symbol).ConfigureAwait(false);
            if (entries.Count > 0)
            {
                tracker.LoadEntries(entries);
                _logger.LogInformation(
                    "Loaded {Count} persisted execution entries for {Symbol}",
                    entries.Count,
                    symbol);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the discarded task never faults and the tracker
            // keeps only entries recorded in memory.
            _logger.LogError(ex, "Failed to load execution entries for {Symbol}", symbol);
        }
    }

    /// <summary>
    /// Persists an entry change asynchronously.
    /// </summary>
    private async Task PersistEntryAsync(
        string exchangeId,
        MarketType marketType,
        string symbol,
        ExecutionEntry entry,
        bool isRemoved)
    {
        try
        {
            // Deletion is keyed by price alone, so storage holds at most one entry per price level
            // of a symbol.
            if (isRemoved)
            {
                // Entry removed, delete from storage
                await _storage.Delete(exchangeId, marketType, symbol, entry.Price).ConfigureAwait(false);
            }
            else
            {
                await _storage.Save(exchangeId, marketType, symbol, entry).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist execution entry for {Symbol} at {Price}", symbol, entry.Price);
        }
    }

    /// <summary>
    /// Processes an execution report and accumulates into the appropriate tracker.
    /// </summary>
    public void ProcessExecutionReport(IExecutionReport report, MarketType marketType, decimal? intendedQuoteAmount)
    {
        // Only process trade executions
        if (report.ExecutionType != ExecutionType.Trade)
        {
            return;
        }

        // Fills with zero or negative quantity or price are dropped before any tracker is created.
        if (report.LastExecutedQuantity <= 0 || report.LastExecutedPrice <= 0)
        {
            return;
        }

        // A fill can create the tracker itself, which also triggers the background load for that
        // symbol.
        var tracker = GetOrCreateTracker(report.ExchangeId, marketType, report.Symbol);
        var isBuy = report.Side == OrderSide.Buy;

        tracker.AddExecution(
            report.LastExecutedPrice,
            report.LastExecutedQuantity,
            isBuy,
            intendedQuoteAmount);

        _logger.LogDebug(
            "Recorded {Side} execution for {Symbol}: {Quantity} @ {Price}",
            isBuy ? "buy" : "sell",
            report.Symbol,
            report.LastExecutedQuantity,
            report.LastExecutedPrice);
    }

    /// <summary>
    /// Gets badge data for rendering on an order book.
    /// </summary>
    public IReadOnlyList<ExecutionBadge> GetBadges(
        string exchangeId,
        MarketType marketType,
        string symbol,
        VolumeMode volumeMode)
    {
        // Lookup only; unlike ProcessExecutionReport, it never creates a tracker, so an unseen key
        // yields an empty list.
        var key = MakeKey(exchangeId, marketType, symbol);

        ExecutionBadgeTracker? tracker;
        lock (_syncRoot)
        {
            if (!_trackers.TryGetValue(key, out tracker))
            {
                return Array.Empty<ExecutionBadge>();
            }
        }

        var entries = tracker.GetEntries();
        if (entries.Count == 0)
        {
            return Array.Empty<ExecutionBadge>();
        }

        var badges = new List<ExecutionBadge>(entries.Count);
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];

            // Direction comes from the sign of net lots. For example, buys of 3 and sells of 5
            // give -2, so isBullish is false, the display volume is 2 and the raw -2 is still
            // passed on. A net of zero counts as not bullish.
            var isBullish = entry.NetQuantityLots > 0;
            var netLots = Math.Abs(entry.NetQuantityLots);
            var netQuote = Math.Abs(entry.NetQuantityQuote);

            var showQuote = volumeMode == VolumeMode.Quote;
            // Quote mode shows the absolute net quote value; any other mode shows absolute net
            // lots.
            var displayVolume = showQuote ? netQuote : netLots;

            badges.Add(new ExecutionBadge(
                entry.Price,
                entry.NetQuantityLots,
                displayVolume,
                showQuote,
                isBullish,
                false));
        }

        return badges;
    }

    /// <summary>
    /// Dismisses a badge at the given price.
    /// </summary>
    public void DismissBadge(string exchangeId, MarketType marketType, string symbol, decimal price)
    {
        var key = MakeKey(exchangeId, marketType, symbol);

        ExecutionBadgeTracker? tracker;
        lock (_syncRoot)
        {
            if (!_trackers.TryGetValue(key, out tracker))
            {
                return;
            }
        }

        // Dismiss reports whether anything changed, and only then is the dismissal logged.
        if (tracker.Dismiss(price))
        {
            _logger.LogInformation(
                "Dismissed execution badge for {Symbol} at {Price}",
                symbol,
                price);
        }
    }

    /// <summary>
    /// The '|' separator keeps the three parts apart inside one string key.
    /// </summary>
    private static string MakeKey(string exchangeId, MarketType marketType, string symbol)
        => $"{exchangeId}|{marketType}|{symbol}";
}
