using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.Diagnostics;

namespace TradeSystem.Services.Common.Streams;

/// <summary>
/// Spreads the streams of one exchange endpoint over as many <see cref="LightweightWsClient"/>
/// sockets as the protocol's MaxStreamsPerConnection requires. A new socket takes its first
/// streams in a combined-stream URL (when the protocol has one) and the rest through SUBSCRIBE
/// messages, sent no faster than SubscribeMessageThrottle. Every connect goes through the global
/// rate coordinator, and a lost socket is reconnected with all of its streams.
/// </summary>
public sealed class ConnectionPool : IDisposable
{
    private readonly string _baseUrl;
    private readonly string _label;
    private readonly IExchangeProtocol _protocol;
    private readonly IGlobalConnectionRateCoordinator _rateCoordinator;
    private readonly Action<string, string> _dispatch;
    private readonly ILogger _logger;
    private readonly string? _serviceName;
    private readonly IConnectionStatusNotifier? _statusNotifier;

    /// <summary>
    /// Serializes every change of the stream layout (subscribe, unsubscribe, resend, reconnect),
    /// so the pool is never held by a lock across a network call of another operation.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly object _sync = new();
    private readonly List<Connection> _connections = new();
    private readonly Dictionary<string, Connection> _streamToConnection = new();
    private readonly CancellationTokenSource _cts = new();
    private int _requestId;
    private int _nextConnectionIndex;
    private volatile bool _disposed;

    private sealed class Connection
    {
        public Connection(int index)
        {
            Index = index;
        }

        public int Index { get; }
        public HashSet<string> Streams { get; } = new();
        public LightweightWsClient? Client { get; set; }
        public DateTime LastMessageSentAt { get; set; }
        public bool Removed { get; set; }
        public int ReconnectScheduled;

        public bool IsOpen => Client?.State == WebSocketState.Open;
    }

    public ConnectionPool(
        string baseUrl,
        string label,
        IExchangeProtocol protocol,
        IGlobalConnectionRateCoordinator rateCoordinator,
        Action<string, string> dispatch,
        ILogger logger,
        string? serviceName = null,
        IConnectionStatusNotifier? statusNotifier = null)
    {
        _baseUrl = baseUrl;
        _label = label;
        _protocol = protocol;
        _rateCoordinator = rateCoordinator;
        _dispatch = dispatch;
        _logger = logger;
        _serviceName = serviceName;
        _statusNotifier = statusNotifier;
    }

    private int MaxStreamsPerConnection => Math.Max(1, _protocol.MaxStreamsPerConnection);

    /// <summary>
    /// Adds the streams that are not yet in the pool: first into free room on the open sockets,
    /// then onto new sockets. A socket that fails to connect keeps its streams and is retried in the
    /// background.
    /// </summary>
    public async Task SubscribeAsync(IReadOnlyCollection<string> streams, CancellationToken ct)
    {
        ThrowIfDisposed();
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pending = new List<string>();
            foreach (var stream in streams)
            {
                if (!_streamToConnection.ContainsKey(stream) && !pending.Contains(stream))
                    pending.Add(stream);
            }

            // Free room on existing sockets is used first, so the socket count stays as low as the
            // per-connection cap allows.
            foreach (var connection in Snapshot())
            {
                if (pending.Count == 0)
                    break;

                var room = MaxStreamsPerConnection - connection.Streams.Count;
                if (room <= 0)
                    continue;

                var batch = pending.Take(room).ToList();
                pending.RemoveRange(0, batch.Count);
                Assign(connection, batch);

                // A socket that is down gets the streams on its reconnect, which subscribes all it
                // holds.
                if (connection.IsOpen)
                    await SendSubscribeAsync(connection, batch, ct).ConfigureAwait(false);
            }

            while (pending.Count > 0)
            {
                var batch = pending.Take(MaxStreamsPerConnection).ToList();
                pending.RemoveRange(0, batch.Count);

                var connection = new Connection(Interlocked.Increment(ref _nextConnectionIndex));
                lock (_sync)
                {
                    _connections.Add(connection);
                }
                Assign(connection, batch);

                try
                {
                    await OpenAsync(connection, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning("[WS] {Label}#{Index} connect failed, retrying in background ({Count} streams): {Error}",
                        _label, connection.Index, connection.Streams.Count, ex.Message);
                    ScheduleReconnect(connection, connection.Client);
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Removes the streams from their sockets. A socket left with no stream is closed; otherwise
    /// UNSUBSCRIBE messages are sent.
    /// </summary>
    public async Task UnsubscribeAsync(IReadOnlyCollection<string> streams, CancellationToken ct)
    {
        ThrowIfDisposed();
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var byConnection = new Dictionary<Connection, List<string>>();
            foreach (var stream in streams)
            {
                if (!_streamToConnection.Remove(stream, out var connection))
                    continue;

                connection.Streams.Remove(stream);
                if (!byConnection.TryGetValue(connection, out var list))
                {
                    list = new List<string>();
                    byConnection[connection] = list;
                }
                list.Add(stream);
            }

            foreach (var (connection, removed) in byConnection)
            {
                if (connection.Streams.Count == 0)
                {
                    CloseConnection(connection);
                    continue;
                }

                if (connection.IsOpen)
                    await SendMessagesAsync(connection, _protocol.CreateUnsubscribeMessages(removed, NextRequestId), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Sends the SUBSCRIBE for one stream again on the socket that holds it, for example after the
    /// exchange dropped it.
    /// </summary>
    public async Task ResendSubscribeAsync(string stream, CancellationToken ct)
    {
        ThrowIfDisposed();
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_streamToConnection.TryGetValue(stream, out var connection) && connection.IsOpen)
                await SendSubscribeAsync(connection, new[] { stream }, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private void Assign(Connection connection, IEnumerable<string> streams)
    {
        foreach (var stream in streams)
        {
            connection.Streams.Add(stream);
            _streamToConnection[stream] = connection;
        }
    }

    /// <summary>
    /// Opens a fresh socket for the connection: the first streams go into the combined URL when the
    /// protocol has one, the rest are subscribed by message.
    /// </summary>
    private async Task OpenAsync(Connection connection, CancellationToken ct)
    {
        var streams = connection.Streams.ToList();
        var combined = _protocol.MaxStreamsPerCombinedUrl > 0
            ? streams.Take(_protocol.MaxStreamsPerCombinedUrl).ToList()
            : new List<string>();
        var rest = streams.Skip(combined.Count).ToList();

        var client = new LightweightWsClient(
            _baseUrl,
            $"{_label}#{connection.Index}",
            _protocol,
            _dispatch,
            _logger,
            _serviceName,
            _statusNotifier);
        client.OnDisconnected += () => ScheduleReconnect(connection, client);
        connection.Client = client;

        using (await _rateCoordinator.ReserveConnectAsync(_protocol.ExchangeId, ct).ConfigureAwait(false))
        {
            try
            {
                await client.ConnectAsync(combined, ct).ConfigureAwait(false);
            }
            catch
            {
                _rateCoordinator.ReportConnectFailed(_protocol.ExchangeId);
                throw;
            }
        }
        _rateCoordinator.ReportConnectSucceeded(_protocol.ExchangeId);

        if (rest.Count > 0)
            await SendSubscribeAsync(connection, rest, ct).ConfigureAwait(false);
    }

    private Task SendSubscribeAsync(Connection connection, IReadOnlyCollection<string> streams, CancellationToken ct)
        => SendMessagesAsync(connection, _protocol.CreateSubscribeMessages(streams, NextRequestId), ct);

    /// <summary>
    /// Sends the messages one by one, keeping SubscribeMessageThrottle between any two messages on
    /// the same socket, also across calls. A failed send is only logged: the socket's disconnect
    /// brings a reconnect, which subscribes every stream it holds.
    /// </summary>
    private async Task SendMessagesAsync(Connection connection, IReadOnlyList<string> messages, CancellationToken ct)
    {
        var client = connection.Client;
        if (client == null)
            return;

        foreach (var message in messages)
        {
            var wait = connection.LastMessageSentAt + _protocol.SubscribeMessageThrottle - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, ct).ConfigureAwait(false);

            try
            {
                var started = Environment.TickCount64;
                await client.SendAsync(message, ct).ConfigureAwait(false);
                DiagnosticsCollector.Instance?.RecordWsSendLatency(_label, Environment.TickCount64 - started, System.Text.Encoding.UTF8.GetByteCount(message));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "[WS] {Label}#{Index} send failed", _label, connection.Index);
                return;
            }
            finally
            {
                connection.LastMessageSentAt = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Starts one background reconnect for the connection; events from a socket that was already
    /// replaced or closed are ignored.
    /// </summary>
    private void ScheduleReconnect(Connection connection, LightweightWsClient? client)
    {
        if (_disposed || connection.Removed || !ReferenceEquals(connection.Client, client))
            return;
        if (Interlocked.Exchange(ref connection.ReconnectScheduled, 1) == 1)
            return;

        _ = Task.Run(() => ReconnectLoopAsync(connection));
    }

    /// <summary>
    /// Reconnects until it succeeds or the pool is disposed. The wait between attempts comes from
    /// the rate coordinator, which backs off after each reported failure.
    /// </summary>
    private async Task ReconnectLoopAsync(Connection connection)
    {
        var attempt = 0;
        while (!_disposed)
        {
            attempt++;
            NotifyStatus(ConnectionState.Reconnecting, attempt);
            DiagnosticsCollector.Instance?.RecordReconnect(_label);

            try
            {
                await _lock.WaitAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                if (_disposed || connection.Removed)
                    return;

                connection.Client?.Dispose();
                connection.Client = null;

                // Every stream left while the socket was down: nothing to reconnect.
                if (connection.Streams.Count == 0)
                {
                    CloseConnection(connection);
                    return;
                }

                _logger.LogInformation("[WS] {Label}#{Index} reconnecting (attempt {Attempt}, {Count} streams)",
                    _label, connection.Index, attempt, connection.Streams.Count);

                Interlocked.Exchange(ref connection.ReconnectScheduled, 0);
                await OpenAsync(connection, _cts.Token).ConfigureAwait(false);
                NotifyStatus(ConnectionState.Reconnected, attempt);
                return;
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                // The pool or the shared rate coordinator is shutting down.
                return;
            }
            catch (Exception ex)
            {
                // The flag is raised again so a late disconnect event of the failed socket does not
                // start a second loop beside this one.
                Interlocked.Exchange(ref connection.ReconnectScheduled, 1);
                _logger.LogWarning("[WS] {Label}#{Index} reconnect attempt {Attempt} failed: {Error}",
                    _label, connection.Index, attempt, ex.Message);
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    private void CloseConnection(Connection connection)
    {
        connection.Removed = true;
        lock (_sync)
        {
            _connections.Remove(connection);
        }

        foreach (var stream in connection.Streams)
            _streamToConnection.Remove(stream);
        connection.Streams.Clear();

        connection.Client?.Dispose();
        connection.Client = null;
        _logger.LogInformation("[WS] {Label}#{Index} closed (no streams left)", _label, connection.Index);
    }

    private void NotifyStatus(ConnectionState state, int attempt)
    {
        if (_statusNotifier == null || _serviceName == null) return;

        try
        {
            _statusNotifier.Notify(new ConnectionStatusInfo(state, _serviceName, attempt));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[WS] {Label} status notifier failed (ignored)", _label);
        }
    }

    private int NextRequestId() => Interlocked.Increment(ref _requestId);

    private List<Connection> Snapshot()
    {
        lock (_sync)
        {
            return _connections.ToList();
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ConnectionPool));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        try
        {
            _cts.Cancel();
        }
        catch
        {
            // Suppress: already cancelled
        }

        foreach (var connection in Snapshot())
        {
            connection.Removed = true;
            connection.Client?.Dispose();
        }

        lock (_sync)
        {
            _connections.Clear();
        }
    }
}
