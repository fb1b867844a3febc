/*
 * Keeps one authenticated WebSocket connection to a Gate.io private endpoint and passes channel
 * updates to subscriber callbacks. Subscribe registers a callback under a channel name and starts
 * both a connect attempt and a single receive loop. ConnectAsync fetches credentials and a user
 * id, opens the socket, reports Connected or Reconnected, starts the ping timer and sends a signed
 * subscribe frame for every registered channel. The receive loop assembles whole messages and
 * hands them to ProcessMessage; on a close, a timeout or an error it calls OnConnectionLost and
 * TryReconnect. Shared state is guarded by _sync, and _connectTaskRunning lets at most one
 * ConnectAsync run at a time.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Services.GateIo.Streams;

namespace TradeSystem.Services.GateIo.Common.UserData;

/// <summary>
/// WebSocket-клиент Gate.io Unified API v4 с auth-подпиской (custom header auth).
/// </summary>
public sealed class GateIoPrivateWebSocketClient : IDisposable
{
    private readonly string _wsUrl;
    private readonly string _label;
    /// <summary>
    /// Supplies the handshake headers, the ping interval and the ping message text.
    /// </summary>
    private readonly GateIoExchangeProtocol _protocol;
    private readonly string _serviceName;
    private readonly ICredentialStorage _credentialStorage;
    private readonly IServerTimeSynchronizer _timeSynchronizer;
    /// <summary>
    /// Its user id is sent as the first payload item for channels whose IncludeUserId is set.
    /// </summary>
    private readonly GateIoUserIdProvider _userIdProvider;
    private readonly IConnectionStatusNotifier _statusNotifier;
    private readonly ILogger<GateIoPrivateWebSocketClient> _logger;

    /// <summary>
    /// Cancelled only by Dispose; its token is passed to connect, receive and send calls and ends
    /// the receive loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards the subscription map, the socket reference, the user id, the connection flags and
    /// _frameChain.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by channel name only, so several callbacks share one server subscription; the
    /// descriptor stored is the one from the first Subscribe for that name.
    /// </summary>
    private readonly Dictionary<string, (GateIoPrivateChannel Channel, List<Action<string>> Callbacks)> _subscriptions = new();
    /// <summary>
    /// Subscribe and unsubscribe frames from Subscribe and Unsubscribe run one after another in the
    /// order they were queued under _sync.
    /// </summary>
    private Task _frameChain = Task.CompletedTask;
    /// <summary>
    /// Created stopped; ConnectAsync starts it, while OnConnectionLost and ForceReconnect stop it.
    /// </summary>
    private readonly Timer _pingTimer;

    /// <summary>
    /// Applied both after a receive error and again inside TryReconnect, so after an error
    /// ConnectAsync starts about 3 + 3 = 6 seconds later.
    /// </summary>
    private const int ReconnectDelaySeconds = 3;
    /// <summary>
    /// Таймаут ReceiveAsync. Мёртвый сокет приводит к таймауту, после чего цикл переподключается.
    /// </summary>
    private const int ReceiveTimeoutSeconds = 60;

    /// <summary>
    /// Replaced only by ConnectAsync and cleared by Dispose; readers copy it under _sync before
    /// use.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// The user id captured at the last successful connect; SendSubscribeFrameAsync reads it
    /// instead of asking the provider.
    /// </summary>
    private long? _userId;
    /// <summary>
    /// True from the moment a connect is scheduled until ConnectAsync leaves by any path; each
    /// return and catch in ConnectAsync resets it.
    /// </summary>
    private bool _connectTaskRunning;
    /// <summary>
    /// Set once and never reset, so the receive loop is started only once for the client's
    /// lifetime.
    /// </summary>
    private bool _receivingStarted;
    /// <summary>
    /// Tells Subscribe and Unsubscribe whether to send a frame now; while false, ConnectAsync's
    /// resubscribe covers new channels.
    /// </summary>
    private bool _connected;
    private bool _everConnected;       // ever once reached "connected" — needed for Reconnecting/Reconnected distinction
    private bool _outageReported;      // true while outage is in progress; flips at first OnConnectionLost
    /// <summary>
    /// Counts losses since the last successful connect; sent with Reconnecting and Reconnected,
    /// then reset to zero.
    /// </summary>
    private int _reconnectAttempt;
    private bool _disposed;

    public GateIoPrivateWebSocketClient(
        string wsUrl,
        string label,
        GateIoExchangeProtocol protocol,
        string serviceName,
        ICredentialStorage credentialStorage,
        IServerTimeSynchronizer timeSynchronizer,
        GateIoUserIdProvider userIdProvider,
        IConnectionStatusNotifier statusNotifier,
        ILogger<GateIoPrivateWebSocketClient> logger)
    {
        _wsUrl = wsUrl;
        _label = label;
        _protocol = protocol;
        _serviceName = serviceName;
        _credentialStorage = credentialStorage;
        _timeSynchronizer = timeSynchronizer;
        _userIdProvider = userIdProvider;
        _statusNotifier = statusNotifier;
        _logger = logger;
        // The callback runs on the thread pool and only sends if the socket is open.
        _pingTimer = new Timer(_ => SendPing(), null, Timeout.Infinite, Timeout.Infinite);

        _logger.LogInformation(
            "[WebSocket] [GateIo] [{Label}] [Private] Client created for {Url}",
            _label, _wsUrl);
    }

    /// <summary>
    /// Adds the callback and queues a subscribe frame only when the channel name is new and the
    /// socket is connected. Example: two calls for the same channel while connected send one frame
    /// and log Count=1 then Count=2. The returned token removes just this callback.
    /// </summary>
    public IDisposable Subscribe(GateIoPrivateChannel channel, Action<string> onMessage)
    {
        bool needSubscribeFrame;
        lock (_sync)
        {
            // A second call with the same channel name but other args reuses the stored
            // descriptor, so those args are never sent.
            var isNew = !_subscriptions.TryGetValue(channel.Channel, out var existing);
            if (isNew)
            {
                existing = (channel, new List<Action<string>>());
                _subscriptions[channel.Channel] = existing;
            }
            // Adding the same delegate twice stores it twice, so it runs twice per message and
            // needs two token disposals.
            existing.Callbacks.Add(onMessage);
            // While disconnected no frame is queued, because ConnectAsync snapshots the whole map
            // after connecting and subscribes each entry.
            needSubscribeFrame = _connected && isNew;
            if (needSubscribeFrame)
            {
                // Sent on the thread pool through one ordered chain, because building the frame
                // awaits the credential storage and then does a blocking send.
                EnqueueFrame(channel, "subscribe");
            }

            _logger.LogInformation(
                "[WebSocket] [GateIo] [{Label}] [Private] Subscribe: {Channel}, New={IsNew}, Count={Count}",
                _label, channel.Channel, isNew, existing.Callbacks.Count);
        }

        // Runs outside the lock; it schedules ConnectAsync only when no connect is pending and the
        // socket is not open.
        EnsureConnected();
        StartReceiveLoop();
        return new SubscriptionToken(this, channel.Channel, onMessage);
    }

    /// <summary>
    /// Removes one instance of the callback; unknown channel names return silently. Only when the
    /// last callback leaves is the entry dropped, with an unsubscribe frame queued if currently
    /// connected.
    /// </summary>
    internal void Unsubscribe(string channelName, Action<string> onMessage)
    {
        GateIoPrivateChannel? toUnsubscribe = null;
        lock (_sync)
        {
            if (!_subscriptions.TryGetValue(channelName, out var entry))
                return;

            entry.Callbacks.Remove(onMessage);
            _logger.LogInformation(
                "[WebSocket] [GateIo] [{Label}] [Private] Unsubscribe: {Channel}, Remaining={Count}",
                _label, channelName, entry.Callbacks.Count);

            if (entry.Callbacks.Count == 0)
            {
                _subscriptions.Remove(channelName);
                if (_connected)
                    toUnsubscribe = entry.Channel;
            }

            if (toUnsubscribe is not null)
            {
                // Queued in the same lock as the map change, so frames for a channel go out in the
                // order of the Subscribe and Unsubscribe calls.
                EnqueueFrame(toUnsubscribe, "unsubscribe");
            }
        }
    }

    // Called under _sync.
    private void EnqueueFrame(GateIoPrivateChannel channel, string eventName)
    {
        // Each frame starts after the previous one finishes, on the default scheduler;
        // SendSubscribeFrameAsync catches its own exceptions, so one failed frame does not stop
        // later ones.
        _frameChain = _frameChain
            .ContinueWith(_ => SendSubscribeFrameAsync(channel, eventName), TaskScheduler.Default)
            .Unwrap();
    }

    private void EnsureConnected()
    {
        bool shouldConnect;
        lock (_sync)
        {
            // The check and the flag set happen in one lock, so concurrent callers schedule at
            // most one ConnectAsync.
            shouldConnect =
                !_connectTaskRunning &&
                (_socket is null || _socket.State != WebSocketState.Open);

            if (shouldConnect)
                _connectTaskRunning = true;
        }

        if (shouldConnect)
            _ = Task.Run(ConnectAsync);
    }

    /// <summary>
    /// Performs one connect attempt and schedules no retry of its own when credentials or the user
    /// id are missing or the handshake fails. Once the receive loop runs, it keeps calling
    /// TryReconnect while the socket is not open, so another attempt follows.
    /// </summary>
    private async Task ConnectAsync()
    {
        try
        {
            // Credentials are looked up under the name "GateIo"; anything not valid delays the
            // connection.
            var credentials = await _credentialStorage.Get("GateIo");
            if (credentials is not { IsValid: true })
            {
                _logger.LogInformation(
                    "[WebSocket] [GateIo] [{Label}] [Private] Нет ключей Gate — подключение отложено",
                    _label);

                lock (_sync)
                {
                    _connectTaskRunning = false;
                }
                return;
            }

            long? userId = null;
            if (_userIdProvider is not null)
            {
                userId = await _userIdProvider.GetUserIdAsync(_cts.Token);
                if (userId is null)
                {
                    _logger.LogWarning(
                        "[WebSocket] [GateIo] [{Label}] [Private] user_id недоступен — подключение отложено",
                        _label);
                    lock (_sync) { _connectTaskRunning = false; }
                    return;
                }
            }

            _logger.LogInformation(
                "[WebSocket] [GateIo] [{Label}] [Private] Подключение к {Url}...", _label, _wsUrl);

            // A new socket is made per attempt; if the handshake fails it is disposed and the
            // previous socket reference stays as it was.
            var socket = new ClientWebSocket();
            // Headers must be set before ConnectAsync, since ClientWebSocket options cannot change
            // after the handshake starts.
            if (_protocol.HandshakeHeaders is not null)
            {
                foreach (var kv in _protocol.HandshakeHeaders)
                    socket.Options.SetRequestHeader(kv.Key, kv.Value);
            }

            try
            {
                await socket.ConnectAsync(new Uri(_wsUrl), _cts.Token);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                _logger.LogError(ex, "[WebSocket] [GateIo] [{Label}] [Private] Ошибка подключения", _label);
                lock (_sync) { _connectTaskRunning = false; }
                return;
            }

            GateIoPrivateChannel[] channels;
            bool wasAlreadyConnected;
            lock (_sync)
            {
                // The old socket is disposed only after the new one is open, and the swap happens
                // under _sync.
                _socket?.Dispose();
                _socket = socket;
                _userId = userId;
                _connected = true;
                _connectTaskRunning = false;

                // Read before setting _everConnected, so only the very first successful connect
                // reports Connected.
                wasAlreadyConnected = _everConnected;
                _everConnected = true;
                // Cleared so the next loss sends one Reconnecting notification again.
                _outageReported = false;

                // Snapshot taken inside the lock, so the loop below is unaffected by Subscribe
                // calls that run meanwhile.
                channels = _subscriptions.Values.Select(v => v.Channel).ToArray();
            }

            _logger.LogInformation(
                "[WebSocket] [GateIo] [{Label}] [Private] Подключено. Каналов: {Count}, user_id={UserId}",
                _label, channels.Length, userId?.ToString() ?? "-");

            _statusNotifier.Notify(new ConnectionStatusInfo(
                wasAlreadyConnected ? ConnectionState.Reconnected : ConnectionState.Connected,
                _serviceName,
                wasAlreadyConnected ? _reconnectAttempt : 0));
            // Example: after two counted losses, Reconnected carries attempt 2, then the counter
            // goes back to zero.
            _reconnectAttempt = 0;

            // The first ping fires one interval after connecting, then repeats at that interval.
            _pingTimer.Change(_protocol.PingInterval, _protocol.PingInterval);

            // Sent one by one and awaited here, not through _frameChain.
            foreach (var ch in channels)
                await SendSubscribeFrameAsync(ch, "subscribe");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WebSocket] [GateIo] [{Label}] [Private] Необработанная ошибка при подключении", _label);
            lock (_sync)
            {
                _connectTaskRunning = false;
            }
        }
    }

    /// <summary>
    /// Called from every Subscribe, but the flag makes only the first call start the loop.
    /// </summary>
    private void StartReceiveLoop()
    {
        lock (_sync)
        {
            if (_receivingStarted)
                return;
            _receivingStarted = true;
        }
        _ = Task.Run(ReceiveLoop, _cts.Token);
    }

    /// <summary>
    /// Runs on a pool thread and blocks on receives with a 64 KB buffer, joining fragments into one
    /// message before calling ProcessMessage. It exits when the client is disposed or the token is
    /// cancelled.
    /// </summary>
    private void ReceiveLoop()
    {
        _logger.LogInformation("[WebSocket] [GateIo] [{Label}] [Private] Receive loop запущен", _label);

        var receiveBuffer = new byte[65536];

        while (!_disposed && !_cts.IsCancellationRequested)
        {
            try
            {
                ClientWebSocket? socket;
                lock (_sync)
                    socket = _socket;

                // Without an open socket it waits 200 ms and asks TryReconnect, which itself waits
                // 3 seconds before scheduling ConnectAsync.
                if (socket is null || socket.State != WebSocketState.Open)
                {
                    Thread.Sleep(200);
                    TryReconnect();
                    continue;
                }

                using var ms = new MemoryStream();
                WebSocketReceiveResult? result;
                var closed = false;
                do
                {
                    try
                    {
                        // A fresh linked source per read: Dispose cancels it at once, otherwise it
                        // cancels after 60 seconds without any received frame.
                        using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        recvCts.CancelAfter(TimeSpan.FromSeconds(ReceiveTimeoutSeconds));
                        result = socket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), recvCts.Token)
                            .GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning(
                            "[WebSocket] [GateIo] [{Label}] [Private] Таймаут ReceiveAsync — соединение мертво",
                            _label);
                        // Rethrown as a WebSocketException so the outer catch treats the timeout
                        // as a lost connection and reconnects.
                        throw new WebSocketException("Receive timeout");
                    }

                    // On a close frame the partial message is dropped, the outage is reported and
                    // a reconnect is tried.
                    if (result is null || result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning(
                            "[WebSocket] [GateIo] [{Label}] [Private] Соединение закрыто сервером",
                            _label);
                        OnConnectionLost();
                        // After a close frame the socket state is no longer Open, so
                        // TryReconnect's state check passes.
                        TryReconnect();
                        closed = true;
                        break;
                    }

                    // A message larger than 65536 bytes arrives in several reads, each appended
                    // here until EndOfMessage.
                    ms.Write(receiveBuffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (closed)
                    continue;

                // Decoding only after the whole message is joined keeps multi-byte UTF-8
                // characters split across reads intact.
                var json = Encoding.UTF8.GetString(ms.ToArray());
                if (string.IsNullOrEmpty(json))
                    continue;

                ProcessMessage(json);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Errors raised after Dispose or cancellation are ignored, and the loop condition
                // then ends the loop.
                if (!_disposed && !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex,
                        "[WebSocket] [GateIo] [{Label}] [Private] Ошибка в receive loop, переподключение...",
                        _label);
                    OnConnectionLost();
                    Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
                    TryReconnect();
                }
            }
        }
    }

    /// <summary>
    /// Counts every loss, but notifies Reconnecting only for the first loss of an outage and only
    /// if a connection had succeeded before.
    /// </summary>
    private void OnConnectionLost()
    {
        bool firstReport;
        lock (_sync)
        {
            _connected = false;
            firstReport = !_outageReported && _everConnected;
            _outageReported = true;
            _reconnectAttempt++;
        }
        // Pings stay stopped until the next successful connect restarts the timer.
        _pingTimer.Change(Timeout.Infinite, Timeout.Infinite);

        if (firstReport)
        {
            _statusNotifier.Notify(new ConnectionStatusInfo(
                ConnectionState.Reconnecting, _serviceName, _reconnectAttempt));
        }
    }

    /// <summary>
    /// Sleeps on the calling thread, so the receive loop is blocked during the delay before
    /// ConnectAsync is scheduled.
    /// </summary>
    private void TryReconnect()
    {
        bool shouldConnect;
        lock (_sync)
        {
            shouldConnect =
                !_connectTaskRunning &&
                !_disposed &&
                !_cts.IsCancellationRequested &&
                (_socket is null || _socket.State != WebSocketState.Open);

            if (shouldConnect)
            {
                _connectTaskRunning = true;
                _connected = false;
            }
        }

        if (shouldConnect)
        {
            Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
            _ = Task.Run(ConnectAsync);
        }
    }

    /// <summary>
    /// Parses the message envelope: messages without a channel or an event, and pong replies, are
    /// dropped. Events other than "update" and "all" are logged as an ack or an error, and the rest
    /// go to the callbacks for that channel.
    /// </summary>
    private void ProcessMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return;

            var channel = GateIoJson.ReadString(root, "channel");
            var eventName = GateIoJson.ReadString(root, "event");

            // sub-ack и pong не доходят до подписчиков.
            if (channel is null || eventName is null || channel.EndsWith(".pong", StringComparison.Ordinal))
                return;

            if (!string.Equals(eventName, "update", StringComparison.Ordinal) &&
                !string.Equals(eventName, "all", StringComparison.Ordinal))
            {
                if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                {
                    _logger.LogError(
                        "[WebSocket] [GateIo] [{Label}] [Private] {Event} {Channel} error: {Error}",
                        _label, eventName, channel, err.GetRawText());
                }
                else
                {
                    _logger.LogInformation(
                        "[WebSocket] [GateIo] [{Label}] [Private] {Event} {Channel} ok",
                        _label, eventName, channel);
                }
                return;
            }

            List<Action<string>>? callbacks;
            lock (_sync)
            {
                // The callbacks are copied under the lock, so a callback can unsubscribe during
                // dispatch without changing the list being iterated.
                callbacks = _subscriptions.TryGetValue(channel, out var entry) ? entry.Callbacks.ToList() : null;
            }

            if (callbacks is null)
                return;

            foreach (var cb in callbacks)
            {
                // Each callback gets the raw JSON text unchanged; an exception in one callback is
                // logged and the others still run.
                try { cb(json); }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[WebSocket] [GateIo] [{Label}] [Private] Ошибка в callback для {Channel}",
                        _label, channel);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[WebSocket] [GateIo] [{Label}] [Private] Ошибка обработки сообщения: {Preview}",
                _label, json.Length > 300 ? json[..300] + "..." : json);
        }
    }

    /// <summary>
    /// Builds one signed subscribe or unsubscribe frame holding time, channel, event, an optional
    /// payload and an auth block, then sends it. It skips the frame without valid credentials, or
    /// when the channel needs a user id and none is stored. Every exception is caught and logged,
    /// so callers never see a failure.
    /// </summary>
    private async Task SendSubscribeFrameAsync(GateIoPrivateChannel channel, string eventName)
    {
        try
        {
            var credentials = await _credentialStorage.Get("GateIo");
            if (credentials is not { IsValid: true })
            {
                _logger.LogWarning(
                    "[WebSocket] [GateIo] [{Label}] [Private] Нет ключей — {Event} {Channel} пропущен",
                    _label, eventName, channel.Channel);
                return;
            }

            long? userId;
            lock (_sync) { userId = _userId; }
            if (channel.IncludeUserId && userId is null)
            {
                _logger.LogWarning(
                    "[WebSocket] [GateIo] [{Label}] [Private] Нет user_id — {Event} {Channel} пропущен",
                    _label, eventName, channel.Channel);
                return;
            }

            // The timestamp is in seconds, corrected by the server time offset; the same value
            // goes into the time field and the signature.
            var timestamp = GateIoSignatureHelper.GetTimestampSeconds(_timeSynchronizer.OffsetMs);
            // The signature covers the channel, the event and the timestamp, not the payload.
            var signature = GateIoSignatureHelper.SignWs(channel.Channel, eventName, timestamp, credentials.SecretKey);

            var payload = new List<string>();
            if (channel.IncludeUserId)
                payload.Add(userId!.Value.ToString());
            payload.AddRange(channel.Args);

            var sb = new StringBuilder(256);
            sb.Append("{\"time\":").Append(timestamp)
              .Append(",\"channel\":\"").Append(channel.Channel)
              .Append("\",\"event\":\"").Append(eventName).Append('"');

            if (payload.Count > 0)
            {
                sb.Append(",\"payload\":[");
                for (var i = 0; i < payload.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    // Each item is written as a JSON string, so a user id of 123 is sent as "123".
                    sb.Append('"').Append(payload[i]).Append('"');
                }
                sb.Append(']');
            }

            sb.Append(",\"auth\":{\"method\":\"api_key\",\"KEY\":\"")
              .Append(credentials.ApiKey)
              .Append("\",\"SIGN\":\"")
              .Append(signature)
              .Append("\"}}");

            // SendRaw drops the frame when the socket is not open.
            SendRaw(sb.ToString());

            _logger.LogInformation(
                "[WebSocket] [GateIo] [{Label}] [Private] → {Event} {Channel} payload=[{Payload}]",
                _label, eventName, channel.Channel, string.Join(",", payload));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[WebSocket] [GateIo] [{Label}] [Private] Ошибка отправки {Event} {Channel}",
                _label, eventName, channel.Channel);
        }
    }

    private void SendPing()
    {
        // The protocol may return null, and then nothing is sent.
        var pingMessage = _protocol.CreatePingMessage();
        if (pingMessage is not null)
            SendRaw(pingMessage);
    }

    /// <summary>
    /// Copies the socket reference under _sync and sends the message as one complete text frame,
    /// blocking until it finishes. The send holds a lock on the socket because the ping timer, the
    /// frame chain and ConnectAsync can send at once, and ClientWebSocket allows only one send in
    /// progress.
    /// </summary>
    private void SendRaw(string message)
    {
        ClientWebSocket? socket;
        lock (_sync)
            socket = _socket;

        if (socket is null || socket.State != WebSocketState.Open)
            return;

        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            lock (socket)
            {
                socket.SendAsync(
                    new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text,
                    true,
                    _cts.Token).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[WebSocket] [GateIo] [{Label}] [Private] Ошибка отправки сообщения",
                _label);
        }
    }

    // -------------------------------------------------------
    // Внешние методы управления
    // -------------------------------------------------------

    public void ForceReconnect()
    {
        // Drops the current connection and starts a fresh ConnectAsync, first clearing the
        // provider's cached user id so it is fetched again. It does nothing after Dispose or while
        // a connect is already pending.
        lock (_sync)
        {
            if (_disposed) return;

            if (_connectTaskRunning)
            {
                _logger.LogInformation(
                    "[WebSocket] [GateIo] [{Label}] [Private] ForceReconnect: подключение уже выполняется — пропуск",
                    _label);
                return;
            }

            _logger.LogInformation(
                "[WebSocket] [GateIo] [{Label}] [Private] ForceReconnect запрошен",
                _label);

            _connected = false;
            _connectTaskRunning = true;
        }

        _userIdProvider?.Invalidate();
        _pingTimer.Change(Timeout.Infinite, Timeout.Infinite);

        // A receive blocked on the aborted socket then fails, and the receive loop's error path
        // reports the loss.
        try { _socket?.Abort(); } catch { }

        _ = Task.Run(ConnectAsync);
    }

    // -------------------------------------------------------
    // Dispose
    // -------------------------------------------------------

    public void Dispose()
    {
        // Only the first call acts; cancelling the token ends the receive loop and any pending
        // connect, receive or send.
        if (_disposed) return;
        _disposed = true;

        _pingTimer.Dispose();
        _cts.Cancel();
        _cts.Dispose();

        lock (_sync)
        {
            _socket?.Dispose();
            _socket = null;
        }

        _logger.LogInformation(
            "[WebSocket] [GateIo] [{Label}] [Private] Disposed",
            _label);
    }

    /// <summary>
    /// Returned by Subscribe; the first Dispose removes exactly the callback it was created with,
    /// and later calls do nothing.
    /// </summary>
    private sealed class SubscriptionToken : IDisposable
    {
        private readonly GateIoPrivateWebSocketClient _client;
        private readonly string _channel;
        private readonly Action<string> _callback;
        private bool _disposed;

        public SubscriptionToken(GateIoPrivateWebSocketClient client, string channel, Action<string> callback)
        {
            _client = client;
            _channel = channel;
            _callback = callback;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _client.Unsubscribe(_channel, _callback);
        }
    }
}
