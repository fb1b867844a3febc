/*
 * Fans payloads from a pooled exchange connection out to per-stream callback lists. Only the first
 * subscriber to a stream sends a subscribe request to the ConnectionPool, and only the removal of
 * the last callback sends an unsubscribe. DispatchPayload is handed to the pool as its delivery
 * callback. Every change to _subscriptions happens under _gate and swaps in a new immutable list,
 * so a list read for dispatch stays valid while subscribers change. Single subscriptions return a
 * handle that removes one callback. Bulk subscriptions keep their own stream map and push
 * differences through ApplyBulkDiff. Pool calls are not awaited, and their faults go to
 * ObserveError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Common.Streams;

public sealed class ExchangeStreamCoordinator : IExchangeStreamCoordinator
{
    private readonly object _gate = new();
    /// <summary>
    /// Maps each stream to its callbacks. An entry exists only while its list is non-empty, because
    /// Unsubscribe and ApplyBulkDiff drop emptied entries. Immutable lists let DispatchPayload
    /// iterate a reference it read under the lock after releasing it.
    /// </summary>
    private readonly Dictionary<string, ImmutableList<Action<string>>> _subscriptions = new();
    private readonly IExchangeProtocol _protocol;
    private readonly ConnectionPool _pool;
    private readonly ILogger _logger;
    private bool _isDisposed;
    private readonly MarketType _marketType;

    public ExchangeStreamCoordinator(
        string baseUrl,
        string label,
        MarketType marketType,
        IExchangeProtocol protocol,
        IGlobalConnectionRateCoordinator rateCoordinator,
        ILogger<ExchangeStreamCoordinator> logger,
        string? serviceName = null,
        IConnectionStatusNotifier? statusNotifier = null)
    {
        _protocol = protocol;
        _logger = logger;
        _marketType = marketType;

        _pool = new ConnectionPool(
            baseUrl,
            label,
            protocol,
            rateCoordinator,
            DispatchPayload,
            logger,
            serviceName,
            statusNotifier);
    }

    public string ExchangeId => _protocol.ExchangeId;
    public MarketType MarketType => _marketType;

    /// <summary>
    /// The same delegate may be added to one stream more than once. Each returned handle removes
    /// one occurrence, since ImmutableList.Remove removes the first match.
    /// </summary>
    public IDisposable Subscribe(string stream, Action<string> onPayload)
    {
        ThrowIfDisposed();

        bool firstSub;
        lock (_gate)
        {
            if (_subscriptions.TryGetValue(stream, out var list))
            {
                _subscriptions[stream] = list.Add(onPayload);
                firstSub = false;
            }
            else
            {
                _subscriptions[stream] = ImmutableList<Action<string>>.Empty.Add(onPayload);
                firstSub = true;
            }
        }

        // The pool request is made outside the lock, so _gate is never held while pool work
        // starts. A second subscriber to a stream that is already live only extends the list.
        if (firstSub)
        {
            // The task is discarded, so the continuation is what makes its faults get logged.
            // CancellationToken.None keeps the request independent of the caller.
            _ = _pool
                .SubscribeAsync(new[] { stream }, CancellationToken.None)
                .ContinueWith(ObserveError, TaskScheduler.Default);
        }

        return new DisposableSubscription(this, stream, onPayload);
    }

    internal void Unsubscribe(string stream, Action<string> onPayload)
    {
        bool lastSub;
        lock (_gate)
        {
            // An unknown stream returns quietly, for example after Dispose cleared the map. This
            // makes disposing a handle late a no-op.
            if (!_subscriptions.TryGetValue(stream, out var list))
                return;

            var updated = list.Remove(onPayload);
            if (updated.IsEmpty)
            {
                _subscriptions.Remove(stream);
                lastSub = true;
            }
            else
            {
                _subscriptions[stream] = updated;
                lastSub = false;
            }
        }

        if (lastSub)
        {
            _ = _pool
                .UnsubscribeAsync(new[] { stream }, CancellationToken.None)
                .ContinueWith(ObserveError, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// myPrev is a bulk subscription's previous stream-to-callback map and newCallbacks its next
    /// one; myPrev is not modified here. Example: prev {A:f, B:g}, new {B:h, C:k}, where C has no
    /// other subscriber. B's g is swapped for h with no network call. C gets a new entry and is
    /// subscribed. A loses f and is unsubscribed only if f was its last callback.
    /// </summary>
    internal void ApplyBulkDiff(
        Dictionary<string, Action<string>> myPrev,
        IReadOnlyDictionary<string, Action<string>> newCallbacks)
    {
        var subscribeOnly = new List<string>();
        var unsubscribeOnly = new List<string>();

        lock (_gate)
        {
            foreach (var kvp in newCallbacks)
            {
                if (myPrev.TryGetValue(kvp.Key, out var oldCb))
                {
                    if (!ReferenceEquals(oldCb, kvp.Value)
                        && _subscriptions.TryGetValue(kvp.Key, out var replaceList))
                    {
                        // The swapped callback moves to the end of the list, which changes its
                        // position in dispatch order.
                        _subscriptions[kvp.Key] = replaceList.Remove(oldCb).Add(kvp.Value);
                    }
                }
                else if (_subscriptions.TryGetValue(kvp.Key, out var listExisting))
                {
                    _subscriptions[kvp.Key] = listExisting.Add(kvp.Value);
                }
                else
                {
                    _subscriptions[kvp.Key] = ImmutableList<Action<string>>.Empty.Add(kvp.Value);
                    subscribeOnly.Add(kvp.Key);
                }
            }

            foreach (var kvp in myPrev)
            {
                if (newCallbacks.ContainsKey(kvp.Key))
                    continue;
                if (!_subscriptions.TryGetValue(kvp.Key, out var listOld))
                    continue;
                var updated = listOld.Remove(kvp.Value);
                if (updated.IsEmpty)
                {
                    _subscriptions.Remove(kvp.Key);
                    unsubscribeOnly.Add(kvp.Key);
                }
                else
                {
                    _subscriptions[kvp.Key] = updated;
                }
            }
        }

        // Each direction goes to the pool as one batch. The unsubscribe is started without waiting
        // for the subscribe task to finish.
        if (subscribeOnly.Count > 0)
        {
            _ = _pool
                .SubscribeAsync(subscribeOnly, CancellationToken.None)
                .ContinueWith(ObserveError, TaskScheduler.Default);
        }
        if (unsubscribeOnly.Count > 0)
        {
            _ = _pool
                .UnsubscribeAsync(unsubscribeOnly, CancellationToken.None)
                .ContinueWith(ObserveError, TaskScheduler.Default);
        }
    }

    public IBulkSubscription SubscribeMany(IReadOnlyDictionary<string, Action<string>> streamCallbacks)
    {
        ThrowIfDisposed();
        // The new bulk starts with an empty map, so this first Replace treats every stream as
        // newly added.
        var bulk = new BulkSubscription(this);
        bulk.Replace(streamCallbacks);
        return bulk;
    }

    public void ResendSubscribe(string stream)
    {
        // Unlike Subscribe, a disposed coordinator returns here instead of throwing. Streams with
        // no live callbacks are not resent.
        if (_isDisposed)
            return;
        bool hasSubscriber;
        lock (_gate)
        {
            hasSubscriber = _subscriptions.ContainsKey(stream);
        }
        if (!hasSubscriber)
            return;
        _ = _pool
            .ResendSubscribeAsync(stream, CancellationToken.None)
            .ContinueWith(ObserveError, TaskScheduler.Default);
    }

    private void DispatchPayload(string stream, string payload)
    {
        ImmutableList<Action<string>>? callbacks;
        // The lock covers only the lookup. Handlers then run outside it, so a slow handler does
        // not block subscription changes, and changes made meanwhile do not affect this snapshot.
        lock (_gate)
        {
            _subscriptions.TryGetValue(stream, out callbacks);
        }
        if (callbacks == null)
            return;

        foreach (var cb in callbacks)
        {
            // A throwing handler is logged, and the remaining handlers for the payload still run.
            try
            {
                cb(payload);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "ExchangeStreamCoordinator のハンドラ実行中に例外 exchangeId={ExchangeId}, " +
                    "marketType={MarketType}, stream={Stream}",
                    ExchangeId, MarketType, stream);
            }
        }
    }

    /// <summary>
    /// Successful and canceled tasks are ignored. A fault made up only of ObjectDisposedException,
    /// after flattening nested aggregates, is logged at debug level, and any other fault is logged
    /// as an error.
    /// </summary>
    private void ObserveError(Task task)
    {
        if (!task.IsFaulted)
            return;

        var ex = task.Exception;
        var allBenign = ex != null && ex.Flatten().InnerExceptions.All(e => e is ObjectDisposedException);

        if (allBenign)
        {
            _logger.LogDebug(
                "ExchangeStreamCoordinator: shutdown 中の破棄済みリソースに対する操作を抑止 " +
                "exchangeId={ExchangeId}, marketType={MarketType}",
                ExchangeId, MarketType);
            return;
        }

        _logger.LogError(task.Exception,
            "ExchangeStreamCoordinator: バックグラウンド操作で例外 exchangeId={ExchangeId}, marketType={MarketType}",
            ExchangeId, MarketType);
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(ExchangeStreamCoordinator));
    }

    /// <summary>
    /// The pool is disposed before the map is cleared. Afterwards Subscribe and SubscribeMany
    /// throw, ResendSubscribe returns, and outstanding handles find no entries.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        _pool.Dispose();

        lock (_gate)
        {
            _subscriptions.Clear();
        }
    }

    /// <summary>
    /// Disposing the handle a second time does nothing, so one handle never removes two occurrences
    /// of a shared delegate.
    /// </summary>
    private sealed class DisposableSubscription : IDisposable
    {
        private readonly ExchangeStreamCoordinator _parent;
        private readonly string _stream;
        private readonly Action<string> _callback;
        private bool _disposed;

        public DisposableSubscription(ExchangeStreamCoordinator parent, string stream, Action<string> callback)
        {
            _parent = parent;
            _stream = stream;
            _callback = callback;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _parent.Unsubscribe(_stream, _callback);
        }
    }

    private sealed class BulkSubscription : IBulkSubscription
    {
        private readonly ExchangeStreamCoordinator _parent;
        /// <summary>
        /// Holds exactly the callbacks this bulk has contributed, which is the baseline for the
        /// next diff.
        /// </summary>
        private Dictionary<string, Action<string>> _current = new();
        private bool _disposed;

        public BulkSubscription(ExchangeStreamCoordinator parent)
        {
            _parent = parent;
        }

        public void Replace(IReadOnlyDictionary<string, Action<string>> streamCallbacks)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(BulkSubscription));

            // Copying the caller's dictionary keeps _current unchanged if the caller later mutates
            // its own map.
            var snapshot = new Dictionary<string, Action<string>>(streamCallbacks);
            _parent.ApplyBulkDiff(_current, snapshot);
            _current = snapshot;
        }

        public void Update(IReadOnlyDictionary<string, Action<string>> streamCallbacks)
            => Replace(streamCallbacks);

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // Diffing against an empty map removes every callback this bulk added and unsubscribes
            // the streams that become empty.
            _parent.ApplyBulkDiff(_current, new Dictionary<string, Action<string>>());
            _current.Clear();
        }
    }
}
