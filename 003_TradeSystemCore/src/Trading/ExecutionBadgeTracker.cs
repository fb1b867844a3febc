/*
 * Keeps one signed position entry per execution price and nets each new fill against the existing
 * entries, then tells listeners what changed. AddExecution merges a same-direction fill into the
 * entry at its price. An opposite-direction fill instead closes entries newest-first by sequence
 * and records any excess as a flipped entry. The dictionary, sequence counter and version are read
 * and written under one lock, and EntryChanged and Changed are raised only after the lock is
 * released, so handlers see the finished state and run without holding it.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Trading;

public sealed class ExecutionBadgeTracker
{
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by price, so fills at the same price share one entry; the sequence inside each entry,
    /// not the key, decides closing order.
    /// </summary>
    private readonly Dictionary<decimal, ExecutionEntry> _entries = new(32);
    /// <summary>
    /// Next sequence to hand out; it starts at 1, and LoadEntries resets it to one past the highest
    /// loaded sequence.
    /// </summary>
    private long _nextSequence = 1;
    /// <summary>
    /// Bumped under the lock by each call that changes state; volatile so Version can be read
    /// without taking the lock.
    /// </summary>
    private volatile int _version;

    public event Action? Changed;

    public event Action<ExecutionEntry, bool>? EntryChanged;

    public int Version => _version;

    public void LoadEntries(IReadOnlyList<ExecutionEntry> entries)
    {
        lock (_lock)
        {
            _entries.Clear();
            long maxSeq = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                // A later item with a price already seen replaces the earlier one, and loaded
                // sequences are kept as they are.
                _entries[entries[i].Price] = entries[i];
                if (entries[i].Sequence > maxSeq)
                    maxSeq = entries[i].Sequence;
            }
            // With an empty list maxSeq stays 0, so numbering restarts at 1.
            _nextSequence = maxSeq + 1;
            _version++;
        }
        Changed?.Invoke();
    }

    public void AddExecution(decimal price, decimal quantityLots, bool isBuy, decimal? intendedQuoteAmount)
    {
        decimal signedLots = isBuy ? quantityLots : -quantityLots;
        // Without an intended quote amount the quote is derived as lots times price, e.g. 2 lots
        // at 50 give 100.
        decimal executionQuote = intendedQuoteAmount ?? (quantityLots * price);
        decimal signedQuote = isBuy ? executionQuote : -executionQuote;
        bool isQuoteMode = intendedQuoteAmount.HasValue;

        List<(ExecutionEntry Entry, bool IsDismiss)> changed;
        lock (_lock)
        {
            decimal totalNet = 0;
            foreach (var e in _entries.Values)
                totalNet += e.NetQuantityLots;

            // A fill is opposing only when a position exists and the fill's sign differs from the
            // net; with net zero every fill opens or adds.
            bool opposing = totalNet != 0m && Math.Sign(signedLots) != Math.Sign(totalNet);

            if (opposing)
            {
                changed = CloseNewestFirst(Math.Abs(signedLots), Math.Abs(signedQuote), isQuoteMode, totalNet);
                
                // Check for overshoot and flip
                decimal newTotalNet = 0;
                foreach (var e in _entries.Values)
                    newTotalNet += e.NetQuantityLots;

                // Worked case: net +3 and a sell of 5 close all 3 lots, so newTotalNet is 0,
                // closedLots 3 and remainingLots 2, and a -2 lot entry is recorded at this price.
                decimal closedLots = Math.Abs(totalNet) - Math.Abs(newTotalNet);
                decimal remainingLots = quantityLots - closedLots;
                
                if (remainingLots > 0 && newTotalNet == 0)
                {
                    // Flipped! Record the remaining as a new position in the flipped direction
                    decimal remainingQuote = remainingLots * price;
                    decimal flippedSignedLots = signedLots > 0 ? remainingLots : -remainingLots;
                    decimal flippedSignedQuote = signedQuote > 0 ? remainingQuote : -remainingQuote;
                    
                    // The flipped remainder gets a fresh sequence, which makes it the newest
                    // entry, and its quote is remaining lots times price even in quote mode.
                    var newEntry = new ExecutionEntry(price, flippedSignedLots, flippedSignedQuote, isQuoteMode, _nextSequence++);
                    _entries[price] = newEntry;
                    changed.Add((newEntry, false));
                }
            }
            else
            {
                changed = new List<(ExecutionEntry, bool)>(1);
                if (_entries.TryGetValue(price, out var existing))
                {
                    decimal newNetLots = existing.NetQuantityLots + signedLots;
                    decimal newNetQuote = existing.NetQuantityQuote + signedQuote;
                    // The merged entry keeps the old sequence, so adding at a price does not move
                    // it ahead in closing order; the quote mode is taken from this fill.
                    var merged = new ExecutionEntry(price, newNetLots, newNetQuote, isQuoteMode, existing.Sequence);
                    _entries[price] = merged;
                    changed.Add((merged, false));
                }
                else
                {
                    var created = new ExecutionEntry(price, signedLots, signedQuote, isQuoteMode, _nextSequence++);
                    _entries[price] = created;
                    changed.Add((created, false));
                }
            }

            _version++;
        }

        // EntryChanged fires once per touched entry, in the order the changes were recorded, and
        // Changed fires once after them.
        for (int i = 0; i < changed.Count; i++)
            EntryChanged?.Invoke(changed[i].Entry, changed[i].IsDismiss);
        Changed?.Invoke();
    }

    /// <summary>
    /// Walks the entries from highest sequence down, removing each one that fits in the remaining
    /// amount and shrinking the first one that does not, then stops; full closes are returned with
    /// the dismiss flag set.
    /// </summary>
    private List<(ExecutionEntry Entry, bool IsDismiss)> CloseNewestFirst(decimal closeLots, decimal closeQuote, bool isQuoteMode, decimal currentNetLots)
    {
        var changed = new List<(ExecutionEntry, bool)>(4);
        decimal remainingClose = closeLots;

        // Sort: Newest first
        var sorted = new List<ExecutionEntry>(_entries.Count);
        foreach (var e in _entries.Values) sorted.Add(e);
        sorted.Sort((a, b) => b.Sequence.CompareTo(a.Sequence));

        for (int i = 0; i < sorted.Count && remainingClose > 0; i++)
        {
            var entry = sorted[i];
            decimal entryAbsLots = Math.Abs(entry.NetQuantityLots);

            if (remainingClose >= entryAbsLots)
            {
                // Fully close
                remainingClose -= entryAbsLots;
                _entries.Remove(entry.Price);
                // A removed entry is reported as a zero-lot copy marked as a dismissal.
                changed.Add((new ExecutionEntry(entry.Price, 0m, 0m, entry.IsQuoteMode, entry.Sequence), true));
            }
            else
            {
                // Partially close
                decimal ratio = remainingClose / entryAbsLots;
                decimal newAbsLots = entryAbsLots - remainingClose;
                // The quote shrinks in the same proportion as the lots: 4 lots with quote 400,
                // closing 1, gives ratio 0.25, 3 lots and quote 300.
                decimal newAbsQuote = Math.Abs(entry.NetQuantityQuote) * (1m - ratio);
                
                // Keep sign
                int sign = Math.Sign(entry.NetQuantityLots);
                var updated = new ExecutionEntry(
                    entry.Price, 
                    sign * newAbsLots, 
                    sign * newAbsQuote, 
                    entry.IsQuoteMode, 
                    entry.Sequence);
                
                _entries[entry.Price] = updated;
                changed.Add((updated, false));
                // A partial close uses up everything that is left, which ends the loop.
                remainingClose = 0;
            }
        }

        return changed;
    }

    public bool Dismiss(decimal price)
    {
        ExecutionEntry entry;
        bool removed;
        lock (_lock)
        {
            // An unknown price changes nothing and raises no events.
            if (_entries.TryGetValue(price, out entry))
            {
                _entries.Remove(price);
                removed = true;
                _version++;
            }
            else
            {
                removed = false;
            }
        }

        if (removed)
        {
            // Listeners get the entry as it was before removal, flagged as a dismissal.
            EntryChanged?.Invoke(entry, true);
            Changed?.Invoke();
        }
        return removed;
    }

    public IReadOnlyList<ExecutionEntry> GetEntries()
    {
        lock (_lock)
        {
            // Returns a copy so callers can iterate without the lock; its order follows dictionary
            // enumeration.
            if (_entries.Count == 0)
                return Array.Empty<ExecutionEntry>();

            var result = new List<ExecutionEntry>(_entries.Count);
            foreach (var kv in _entries)
                result.Add(kv.Value);
            return result;
        }
    }

    public void Clear()
    {
        bool hadEntries;
        lock (_lock)
        {
            // Only clearing a non-empty tracker bumps the version and raises Changed, and no
            // per-entry EntryChanged is raised.
            hadEntries = _entries.Count > 0;
            _entries.Clear();
            if (hadEntries)
                _version++;
        }
        if (hadEntries)
            Changed?.Invoke();
    }
}
