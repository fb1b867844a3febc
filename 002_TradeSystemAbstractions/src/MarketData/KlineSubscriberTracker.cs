/*
 * Keeps one kline key set per registered subscriber and a union of all of them, and calls the
 * callback whenever that union changes. Register hands out a token: its Update replaces its
 * subscriber's set, and its Dispose drops that set. Both recompute the union under one lock. The
 * callback then runs outside the lock through DeliverUnion, where one thread at a time loops until
 * no newer union is pending, so concurrent changes are merged rather than delivered in parallel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Реализация рефкаунтного пула подписок на kline-стрим. На каждое
/// <see cref="Register"/> создаёт <see cref="IKlineSubscription"/>; при
/// <see cref="IKlineSubscription.Update"/> / <see cref="IKlineSubscription.Dispose"/>
/// пересчитывает объединение всех активных подписчиков и вызывает
/// <paramref name="onUnionChanged"/> только если множество изменилось.
/// Коллбэк вызывается без лока на стороне трекера, чтобы OnUnionChanged в сервисе
/// мог спокойно синхронно дёргать внешние <c>Subscribe…/Unsubscribe…</c>.
/// </summary>
public sealed class KlineSubscriberTracker
{
    private readonly System.Action<IReadOnlyCollection<KlineKey>> _onUnionChanged;
    private int _nextId;
    private readonly object _sync = new();
    /// <summary>
    /// Maps a subscriber id to its current key set; an id stays here from Register until its token
    /// is disposed.
    /// </summary>
    private readonly Dictionary<int, HashSet<KlineKey>> _perSubscriber = new();
    /// <summary>
    /// The last union computed. Later changes replace it with a new set instead of changing it in
    /// place, so a snapshot already handed to the callback stays unchanged.
    /// </summary>
    private HashSet<KlineKey> _currentUnion = new();
    /// <summary>
    /// _delivering marks that a thread is running the delivery loop; _deliveryPending marks that
    /// the union changed since that loop last read it.
    /// </summary>
    private bool _delivering;
    private bool _deliveryPending;

    public KlineSubscriberTracker(System.Action<IReadOnlyCollection<KlineKey>> onUnionChanged)
    {
        _onUnionChanged = onUnionChanged;
    }

    public int SubscriberCount { get { lock (_sync) return _perSubscriber.Count; } }
    public int UnionCount { get { lock (_sync) return _currentUnion.Count; } }

    public IKlineSubscription Register()
    {
        // The id comes from Interlocked.Increment outside the lock, so each call gets a distinct
        // id, starting at 1.
        var id = Interlocked.Increment(ref _nextId);
        lock (_sync) _perSubscriber[id] = new HashSet<KlineKey>();
        return new Token(this, id);
    }

    private void UpdateSubscriber(
        int id,
        IReadOnlyCollection<(string Symbol, Core.Screener.ScreenerTimeFrame TimeFrame)> subscriptions)
    {
        IReadOnlyCollection<KlineKey>? fire = null;
        lock (_sync)
        {
            // A disposed subscriber's id is gone, so late updates are ignored.
            if (!_perSubscriber.ContainsKey(id))
                return;
            var newSet = new HashSet<KlineKey>(
                subscriptions.Select(p => new KlineKey(p.Symbol, p.TimeFrame)));
            // An equal set returns here with no union rebuild; for example, the same symbol in a
            // different case with the same timeframe counts as equal.
            if (_perSubscriber[id].SetEquals(newSet))
                return;
            _perSubscriber[id] = newSet;

            var newUnion = new HashSet<KlineKey>();
            foreach (var s in _perSubscriber.Values)
                newUnion.UnionWith(s);
            // Fires only if the union differs: adding a key another subscriber already holds
            // leaves the union equal, so nothing is sent.
            if (!newUnion.SetEquals(_currentUnion))
            {
                _currentUnion = newUnion;
                fire = newUnion;
            }
        }
        // Delivery starts after the lock is released, so a slow callback does not hold up other
        // Update or Dispose calls.
        if (fire != null)
            DeliverUnion();
    }

    private void RemoveSubscriber(int id)
    {
        IReadOnlyCollection<KlineKey>? fire = null;
        lock (_sync)
        {
            // Remove returns false for an unknown id, which makes a repeated removal a no-op.
            if (!_perSubscriber.Remove(id))
                return;

            var newUnion = new HashSet<KlineKey>();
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
            // The pending flag is set before _delivering is checked, so a loop already running
            // picks up this change on its next pass.
            _deliveryPending = true;
            if (_delivering)
                return;
            _delivering = true;
        }
        while (true)
        {
            IReadOnlyCollection<KlineKey> snapshot;
            lock (_sync)
            {
                // The pending check and the clearing of _delivering share one lock, so any change
                // marked after this point starts its own loop.
                if (!_deliveryPending)
                {
                    _delivering = false;
                    return;
                }
                _deliveryPending = false;
                // Reads the newest union, so several changes made during one callback collapse
                // into a single later call.
                snapshot = _currentUnion;
            }
            try
            {
                // Runs without the lock. A callback that changes subscriptions itself only sets
                // the pending flag and returns, and this loop then delivers again.
                _onUnionChanged(snapshot);
            }
            catch
            {
                // Clears the flag so a later change can start delivery again, then rethrows to the
                // caller.
                lock (_sync) _delivering = false;
                throw;
            }
        }
    }

    private sealed class Token : IKlineSubscription
    {
        private readonly KlineSubscriberTracker _tracker;
        private readonly int _id;
        private bool _disposed;

        public Token(KlineSubscriberTracker tracker, int id)
        {
            _tracker = tracker;
            _id = id;
        }

        public void Update(
            IReadOnlyCollection<(string symbol, Core.Screener.ScreenerTimeFrame timeFrame)> subscriptions)
        {
            // After Dispose this returns early; the tracker's id check would also ignore the
            // removed id.
            if (_disposed)
                return;
            _tracker.UpdateSubscriber(_id, subscriptions);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _tracker.RemoveSubscriber(_id);
        }
    }
}
