/*
 * Keeps a symbol set per registered subscriber and a union of all sets, and calls the callback
 * whenever the union changes; Update and Dispose on the returned token replace or remove a
 * subscriber's set. All of these sets use OrdinalIgnoreCase, so symbols that differ only in case
 * count once. The union is rebuilt under one lock, and the callback runs outside it, delivered by
 * one thread at a time that always finishes on the latest union.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Реализация рефкаунтного пула подписок на ticker-стрим. См. пример в
/// <see cref="KlineSubscriberTracker"/> — тот же паттерн, но подписка только по символу.
/// </summary>
public sealed class SymbolSubscriberTracker
{
    private readonly System.Action<IReadOnlyCollection<string>> _onUnionChanged;
    private int _nextId;
    private readonly object _sync = new();
    private readonly Dictionary<int, HashSet<string>> _perSubscriber = new();
    /// <summary>
    /// Starts empty, so the first non-empty update fires the callback.
    /// </summary>
    private HashSet<string> _currentUnion = new(StringComparer.OrdinalIgnoreCase);
    private bool _delivering;
    private bool _deliveryPending;

    public SymbolSubscriberTracker(System.Action<IReadOnlyCollection<string>> onUnionChanged)
    {
        _onUnionChanged = onUnionChanged;
    }

    public int SubscriberCount { get { lock (_sync) return _perSubscriber.Count; } }
    public int UnionCount { get { lock (_sync) return _currentUnion.Count; } }

    public ITickerSymbolSubscription Register()
    {
        var id = Interlocked.Increment(ref _nextId);
        // Registering adds an empty set, which leaves the union unchanged and fires nothing.
        lock (_sync) _perSubscriber[id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return new Token(this, id);
    }

    private void UpdateSubscriber(int id, IReadOnlyCollection<string> symbols)
    {
        IReadOnlyCollection<string>? fire = null;
        lock (_sync)
        {
            if (!_perSubscriber.ContainsKey(id))
                return;
            // Case duplicates collapse here: for example, ["ETHUSDT", "ethusdt"] becomes a
            // one-element set.
            var newSet = new HashSet<string>(symbols, StringComparer.OrdinalIgnoreCase);
            if (_perSubscriber[id].SetEquals(newSet))
                return;
            _perSubscriber[id] = newSet;

            var newUnion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in _perSubscriber.Values)
                newUnion.UnionWith(s);
            // Example: with subscribers {A} and {A,B}, the second dropping B turns union {A,B}
            // into {A} and fires with {A}.
            if (!newUnion.SetEquals(_currentUnion))
            {
                _currentUnion = newUnion;
                fire = newUnion;
            }
        }
        if (fire != null)
            DeliverUnion();
    }

    private void RemoveSubscriber(int id)
    {
        IReadOnlyCollection<string>? fire = null;
        lock (_sync)
        {
            if (!_perSubscriber.Remove(id))
                return;

            // Removing the last subscriber gives an empty union, which fires if the previous union
            // was non-empty.
            var newUnion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in _perSubscriber.Values)
                newUnion.UnionWith(s);
            if (!newUnion.SetEquals(_currentUnion))
            {
                _currentUnion = newUnion;
                fire = newUnion;
            }
        }
        if (fire != null)
            DeliverUnion();
    }

    // One thread delivers at a time, always the latest union, so the handler ends with the current set.
    private void DeliverUnion()
    {
        lock (_sync)
        {
            // Marks work even while another thread is delivering; that thread's loop sees the flag
            // and sends the newer union.
            _deliveryPending = true;
            if (_delivering)
                return;
            _delivering = true;
        }
        while (true)
        {
            IReadOnlyCollection<string> snapshot;
            lock (_sync)
            {
                if (!_deliveryPending)
                {
                    _delivering = false;
                    return;
                }
                _deliveryPending = false;
                snapshot = _currentUnion;
            }
            try
            {
                _onUnionChanged(snapshot);
            }
            catch
            {
                // Clears the flag so a later change can start delivery again, then rethrows.
                lock (_sync) _delivering = false;
                throw;
            }
        }
    }

    private sealed class Token : ITickerSymbolSubscription
    {
        private readonly SymbolSubscriberTracker _tracker;
        private readonly int _id;
        private bool _disposed;

        public Token(SymbolSubscriberTracker tracker, int id)
        {
            _tracker = tracker;
            _id = id;
        }

        public void Update(IReadOnlyCollection<string> symbols)
        {
            if (_disposed)
                return;
            _tracker.UpdateSubscriber(_id, symbols);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set before removal, so a second Dispose returns without touching the
            // tracker.
            _disposed = true;
            _tracker.RemoveSubscriber(_id);
        }
    }
}
