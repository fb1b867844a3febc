/*
 * Keeps one authenticated private KuCoin WebSocket alive and routes its push messages to per-topic
 * callbacks. Subscribe records a topic and callback, then lazily starts a connect task and a
 * single background receive loop. ConnectAsync gets a token and server from the bullet-private
 * REST call, waits for a welcome frame, swaps in the new socket, starts 15-second pings and
 * resubscribes every recorded topic. The receive loop dispatches each complete message and treats
 * a close, a 60-second silence or an error as a lost connection that leads to a reconnect. Socket,
 * flags and the subscription map are shared across threads under _sync, and connection changes go
 * to the status notifier.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Classic.Common;

public sealed class KuCoinClassicPrivateWebSocketClient : IDisposable
{
    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly string _label;
    private readonly string _serviceName;
    private readonly ICredentialStorage _credentialStorage;
    private readonly TradeSystem.Abstractions.Notifications.IConnectionStatusNotifier _statusNotifier;
    private readonly ILogger<KuCoinClassicPrivateWebSocketClient> _logger;
    /// <summary>
    /// Created stopped; started after each successful connect and stopped on a loss or a forced
    /// reconnect, so pings only go to a live socket.
    /// </summary>
    private readonly System.Threading.Timer _pingTimer;

    private ClientWebSocket? _socket;
    private readonly CancellationTokenSource _cts = new();
    private int _requestId;
    /// <summary>
    /// Set by whoever launches ConnectAsync and cleared on every exit path of ConnectAsync, so at
    /// most one connect attempt runs at a time.
    /// </summary>
    private bool _connectTaskRunning;
    /// <summary>
    /// Never reset, so only one receive loop ever runs; it serves every socket this client creates.
    /// </summary>
    private bool _receivingStarted;
    /// <summary>
    /// Decides whether Subscribe and Unsubscribe send a frame at once; while false, topics are sent
    /// from ConnectAsync's resubscribe list instead.
    /// </summary>
    private bool _connected;
    private bool _everConnected;
    private bool _outageReported;
    private int _reconnectAttempt;
    private bool _disposed;
    private readonly object _sync = new();

    /// <summary>
    /// Topic to callbacks, compared ordinally; a key stays only while it has at least one callback,
    /// and the keys are exactly what gets resubscribed after a reconnect.
    /// </summary>
    private readonly Dictionary<string, System.Collections.Generic.List<Action<string>>> _subscriptions = new(StringComparer.Ordinal);

    private const string BulletPath = "/api/v1/bullet-private";
    private const int ReconnectDelaySeconds = 3;
    /// <summary>
    /// Each ReceiveAsync call gets its own 60-second limit, so any frame, including pong replies to
    /// the 15-second pings, keeps the connection counted as alive.
    /// </summary>
    private const int ReceiveTimeoutSeconds = 60;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);

    public KuCoinClassicPrivateWebSocketClient(
        KuCoinAuthenticatedHttpService http,
        string label,
        string serviceName,
        TradeSystem.Abstractions.Credentials.ICredentialStorage credentialStorage,
        TradeSystem.Abstractions.Notifications.IConnectionStatusNotifier statusNotifier,
        ILogger<KuCoinClassicPrivateWebSocketClient> logger)
    {
        _http = http;
        _label = label;
        _serviceName = serviceName;
        _credentialStorage = credentialStorage;
        _statusNotifier = statusNotifier;
        _logger = logger;
        // Infinite due time and period mean the callback never fires until ConnectAsync calls
        // Change.
        _pingTimer = new System.Threading.Timer(_ => SendPing(), null, Timeout.Infinite, Timeout.Infinite);
        _logger.LogInformation("[WebSocket] [KuCoin] [{Label}] [Private] Client created", _label);
    }

    public IDisposable Subscribe(string topic, Action<string> onMessage)
    {
        bool isNew;
        bool wasConnected;

        lock (_sync)
        {
            // The same delegate can be added twice and will then be called twice per message; each
            // Unsubscribe removes one occurrence.
            isNew = !_subscriptions.TryGetValue(topic, out var cbs);
            if (isNew)
            {
                cbs = new System.Collections.Generic.List<Action<string>>();
                _subscriptions[topic] = cbs;
            }
            cbs!.Add(onMessage);
            wasConnected = _connected;
            _logger.LogInformation("[WebSocket] [KuCoin] [{Label}] [Private] Subscribe: {Topic}, New={IsNew}, Count={Count}", _label, topic, isNew, cbs.Count);
        }

        // A frame goes out only for a topic that is new on a live connection; existing topics are
        // already subscribed, and offline ones are picked up on connect.
        if (isNew && wasConnected)
            SendSubscribeFrame(topic, "subscribe");

        // Connection is requested before the loop starts; the loop only waits and retries until a
        // socket is open.
        EnsureConnected();
        StartReceiveLoop();
        return new SubscriptionToken(this, topic, onMessage);
    }

    internal void Unsubscribe(string topic, Action<string> onMessage)
    {
        bool wasConnected = false;

        lock (_sync)
        {
            // An unknown topic, such as one from a token already disposed, is ignored.
            if (!_subscriptions.TryGetValue(topic, out var cbs))
                return;
            cbs.Remove(onMessage);
            if (cbs.Count == 0)
            {
                _subscriptions.Remove(topic);
                // The unsubscribe frame is sent only when the last callback for the topic is gone
                // and the socket is live.
                wasConnected = _connected;
            }
        }

        if (wasConnected)
            SendSubscribeFrame(topic, "unsubscribe");
    }

    private void EnsureConnected()
    {
        bool shouldStart;
        lock (_sync)
        {
            // No new attempt while one is in flight or while the current socket is open.
            shouldStart = !_connectTaskRunning && (_socket is null || _socket.State != WebSocketState.Open);
            if (shouldStart)
                _connectTaskRunning = true;
        }
        if (shouldStart)
            _ = Task.Run(ConnectAsync);
    }

    private async Task ConnectAsync()
    {
        try
        {
            // Missing or invalid credentials end the attempt quietly; clearing the flag lets the
            // receive loop's TryReconnect try again about every three seconds.
            var creds = await _credentialStorage.Get(KuCoinExchange.Id) as TradeSystem.Core.Credentials.KuCoinCredentials;
            if (creds is null || !creds.IsValid)
            {
                lock (_sync) { _connectTaskRunning = false; }
                return;
            }

            var endpoint = await RequestEndpointAsync(creds);
            if (endpoint is null) { lock (_sync) { _connectTaskRunning = false; } return; }

            var socket = new ClientWebSocket();
            try
            {
                // The handshake requires the first text frame to contain "welcome" within 15
                // seconds; any failure disposes only the new socket and leaves _socket unchanged.
                await socket.ConnectAsync(new Uri(endpoint), _cts.Token);
                var handshake = await ReceiveTextAsync(socket, HandshakeTimeout);
                if (!handshake.Contains("\"welcome\"", StringComparison.Ordinal))
                    throw new InvalidOperationException("ожидали welcome: " + Preview(handshake));
            }
            catch (Exception ex)
            {
                socket.Dispose();
                _logger.LogError(ex, "[WebSocket] [KuCoin] [{Label}] [Private] Ошибка подключения", _label);
                lock (_sync) { _connectTaskRunning = false; }
                return;
            }

            string[] topicsToResubscribe;
            bool wasEver;
            lock (_sync)
            {
                // The old socket is replaced under the lock so SendRaw and the receive loop never
                // see a half-swapped state.
                _socket?.Dispose();
                _socket = socket;
                _connected = true;
                _connectTaskRunning = false;
                wasEver = _everConnected;
                _everConnected = true;
                _outageReported = false;
                // Topics are copied so the subscribe frames can be sent outside the lock.
                topicsToResubscribe = _subscriptions.Keys.ToArray();
            }
            _logger.LogInformation("[WebSocket] [KuCoin] [{Label}] [Private] Подключено. Топиков: {Count}", _label, topicsToResubscribe.Length);
            // The first success reports Connected with attempt 0; later successes report Reconnected with
            // the number of losses counted since the last success.
            _statusNotifier.Notify(new TradeSystem.Abstractions.Notifications.ConnectionStatusInfo(
                wasEver
                    ? TradeSystem.Abstractions.Notifications.ConnectionState.Reconnected
                    : TradeSystem.Abstractions.Notifications.ConnectionState.Connected,
                _serviceName,
                wasEver ? _reconnectAttempt : 0));
            _reconnectAttempt = 0;
            // Pings start only after the socket is published, because SendRaw sends nothing unless
            // _socket is open.
            _pingTimer.Change(PingInterval, PingInterval);

            foreach (var topic in topicsToResubscribe)
                SendSubscribeFrame(topic, "subscribe");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WebSocket] [KuCoin] [{Label}] [Private] Необработанная ошибка при подключении", _label);
            lock (_sync) { _connectTaskRunning = false; }
        }
    }

    /// <summary>
    /// Posts to the bullet path with the credentials, needs a non-empty token and a non-empty
    /// instanceServers array, and builds the URL from the first server only. Example: endpoint E
    /// without '?' becomes E?token=T&amp;connectId=sd followed by the current Unix milliseconds; an
    /// endpoint that already has '?' gets '&amp;' instead.
    /// </summary>
    private async Task<string?> RequestEndpointAsync(TradeSystem.Core.Credentials.KuCoinCredentials creds)
    {
        try
        {
            using var response = await _http.PostAsync(BulletPath, null, creds, _cts.Token);
            var data = response.RootElement;
            var token = KuCoinJson.ReadString(data, "token");
            if (string.IsNullOrEmpty(token)
                || !data.TryGetProperty("instanceServers", out var servers)
                || servers.ValueKind != JsonValueKind.Array
                || servers.GetArrayLength() == 0)
            {
                _logger.LogError("[WebSocket] [KuCoin] [{Label}] [Private] bullet-private без токена/серверов", _label);
                return null;
            }

            var endpoint = KuCoinJson.ReadString(servers[0], "endpoint");
            if (string.IsNullOrEmpty(endpoint)) return null;

            var connectId = "sd" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return endpoint + (endpoint.Contains('?') ? '&' : '?') + "token=" + token + "&connectId=" + connectId;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WebSocket] [KuCoin] [{Label}] [Private] Ошибка bullet-private", _label);
            return null;
        }
    }

    /// <summary>
    /// Reads one whole message, joining fragments until EndOfMessage, under a timeout linked to the
    /// disposal token; a Close frame throws. It is used only for the handshake.
    /// </summary>
    private async Task<string> ReceiveTextAsync(ClientWebSocket socket, TimeSpan timeout)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(timeout);
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException("Соединение закрыто сервером при рукопожатии");
            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private void StartReceiveLoop()
    {
        lock (_sync) { if (_receivingStarted) return; _receivingStarted = true; }
        _ = Task.Run(ReceiveLoop, _cts.Token);
    }

    /// <summary>
    /// Runs on a thread-pool thread and blocks synchronously on each receive, so the reconnect
    /// sleeps also block this thread.
    /// </summary>
    private void ReceiveLoop()
    {
        var buffer = new byte[64 * 1024];

        while (!_disposed && !_cts.IsCancellationRequested)
        {
            try
            {
                ClientWebSocket? socket;
                lock (_sync) { socket = _socket; }

                // With no open socket it waits 200 ms, then TryReconnect may block three more
                // seconds before launching a connect.
                if (socket is not { State: WebSocketState.Open })
                {
                    Thread.Sleep(200);
                    TryReconnect();
                    continue;
                }

                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                bool closed = false;
                do
                {
                    try
                    {
                        using var rcts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        rcts.CancelAfter(TimeSpan.FromSeconds(ReceiveTimeoutSeconds));
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), rcts.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("[WebSocket] [KuCoin] [{Label}] [Private] Таймаут ReceiveAsync — соединение мертво", _label);
                        // A timeout becomes a WebSocketException so the outer catch runs
                        // OnConnectionLost, waits three seconds and reconnects.
                        throw new WebSocketException("Receive timeout");
                    }

                    // After a received Close the socket is no longer Open, so the TryReconnect
                    // call below is allowed to start a new connect.
                    if (result is null || result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning("[WebSocket] [KuCoin] [{Label}] [Private] Соединение закрыто сервером", _label);
                        OnConnectionLost();
                        TryReconnect();
                        closed = true;
                        break;
                    }

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Data from a message cut off by a close is dropped, not dispatched.
                if (closed)
                    continue;

                var json = Encoding.UTF8.GetString(ms.ToArray());
                if (!string.IsNullOrEmpty(json))
                    ProcessMessage(json);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Errors caused by disposal are swallowed; any other error counts as a lost
                // connection.
                if (!_disposed && !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "[WebSocket] [KuCoin] [{Label}] [Private] Ошибка в receive loop, переподключение...", _label);
                    OnConnectionLost();
                    Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
                    TryReconnect();
                }
            }
        }
    }

    /// <summary>
    /// Reports Disconnected once per outage and only after a first success. The attempt counter still grows
    /// on every loss.
    /// </summary>
    private void OnConnectionLost()
    {
        bool shouldNotify;
        lock (_sync)
        {
            _connected = false;
            shouldNotify = !_outageReported && _everConnected;
            _outageReported = true;
            _reconnectAttempt++;
        }
        // Pings stop so the timer does not keep trying a dead socket.
        _pingTimer.Change(Timeout.Infinite, Timeout.Infinite);

        // Example: a live connection drops once, giving Disconnected with attempt 1; the next
        // successful connect reports Reconnected with 1 and resets the counter to 0.
        if (shouldNotify)
            _statusNotifier.Notify(new TradeSystem.Abstractions.Notifications.ConnectionStatusInfo(
                TradeSystem.Abstractions.Notifications.ConnectionState.Disconnected,
                _serviceName,
                _reconnectAttempt));
    }

    /// <summary>
    /// Uses the same guard as EnsureConnected plus the disposal checks, and blocks the calling
    /// receive-loop thread three seconds before launching ConnectAsync.
    /// </summary>
    private void TryReconnect()
    {
        bool shouldReconnect;
        lock (_sync)
        {
            shouldReconnect = !_connectTaskRunning && !_disposed && !_cts.IsCancellationRequested &&
                              (_socket is null || _socket.State != WebSocketState.Open);
            if (shouldReconnect)
            {
                _connectTaskRunning = true;
                _connected = false;
            }
        }

        if (shouldReconnect)
        {
            Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
            _ = Task.Run(ConnectAsync);
        }
    }

    /// <summary>
    /// Only frames of type "message" reach callbacks; "error" is logged as an error, "pong" is
    /// dropped silently, and other types such as welcome or acks are logged as info.
    /// </summary>
    private void ProcessMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;

            var type = KuCoinJson.ReadString(root, "type");
            if (!string.Equals(type, "message", StringComparison.Ordinal))
            {
                if (string.Equals(type, "error", StringComparison.Ordinal))
                    _logger.LogError("[WebSocket] [KuCoin] [{Label}] [Private] Ошибка от биржи: {Message}", _label, Preview(json));
                else if (!string.Equals(type, "pong", StringComparison.Ordinal))
                    _logger.LogInformation("[WebSocket] [KuCoin] [{Label}] [Private] {Type}: {Message}", _label, type, Preview(json));
                return;
            }

            var topic = KuCoinJson.ReadString(root, "topic");
            if (string.IsNullOrEmpty(topic)) return;

            List<Action<string>>? callbacks;
            lock (_sync)
            {
                // Exact topic first, then the part before the first colon, so
                // "/contract/position:ABC" falls back to "/contract/position" and then to
                // "/contract/positionAll". A colon at index 0 leaves the whole topic as the key.
                if (!_subscriptions.TryGetValue(topic, out callbacks))
                {
                    int colon = topic.IndexOf(':');
                    string prefix = colon > 0 ? topic[..colon] : topic;
                    _subscriptions.TryGetValue(prefix, out callbacks);

                    if (callbacks is null && prefix == "/contract/position")
                        _subscriptions.TryGetValue("/contract/positionAll", out callbacks);
                }
                // Callbacks are copied so they run outside the lock while Subscribe or Unsubscribe
                // change the list.
                callbacks = callbacks is not null ? callbacks.ToList() : null;
            }

            if (callbacks is null) return;
            foreach (var cb in callbacks)
            {
                // A throwing callback is logged and does not stop the rest.
                try { cb(json); }
                catch (Exception ex) { _logger.LogError(ex, "[WebSocket] [KuCoin] [{Label}] [Private] Ошибка в callback для {Topic}", _label, topic); }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WebSocket] [KuCoin] [{Label}] [Private] Ошибка обработки сообщения: {Preview}", _label, Preview(json));
        }
    }

    private void SendSubscribeFrame(string topic, string action)
    {
        // Ids come from an interlocked counter, so they are unique per client even when called
        // from several threads.
        var id = Interlocked.Increment(ref _requestId);
        var payload = "{\"id\":\"" + id + "\",\"type\":\"" + action + "\",\"topic\":\"" + topic +
                      "\",\"privateChannel\":true,\"response\":true}";
        SendRaw(payload);
        _logger.LogInformation("[WebSocket] [KuCoin] [{Label}] [Private] → {Action} {Topic} (id={Id})", _label, action, topic, id);
    }

    private void SendPing()
    {
        // Runs on the timer thread; the id is the current Unix time in milliseconds.
        SendRaw("{\"id\":\"" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "\",\"type\":\"ping\"}");
    }

    private void SendRaw(string message)
    {
        ClientWebSocket? socket;
        lock (_sync) { socket = _socket; }
        // Sends are dropped when no socket is open; subscriptions are resent on the next connect.
        if (socket is not { State: WebSocketState.Open }) return;

        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            // Locking the socket keeps concurrent sends from the timer, subscribers and connect
            // task from overlapping, since ClientWebSocket allows one send in flight at a time.
            lock (socket)
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token)
                      .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Send failures are only logged; loss detection is left to the receive loop.
            _logger.LogWarning(ex, "[WebSocket] [KuCoin] [{Label}] [Private] Ошибка отправки сообщения", _label);
        }
    }

    /// <summary>
    /// Does nothing after disposal or while a connect is already running.
    /// </summary>
    public void ForceReconnect()
    {
        lock (_sync)
        {
            if (_disposed) return;
            if (_connectTaskRunning) return;

            _logger.LogInformation("[WebSocket] [KuCoin] [{Label}] [Private] ForceReconnect запрошен", _label);
            _connected = false;
            _connectTaskRunning = true;
        }

        _pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
        // Aborting makes the receive loop's pending receive fail, which runs OnConnectionLost; its
        // later TryReconnect finds this connect running and does nothing more.
        try { _socket?.Abort(); } catch { }
        _ = Task.Run(ConnectAsync);
    }

    /// <summary>
    /// Stops the timer, then cancels so pending receives, handshakes and REST calls end, then
    /// disposes the socket; the receive loop exits on the cancelled token.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _pingTimer.Dispose();
        _cts.Cancel();
        _cts.Dispose();
        lock (_sync) { _socket?.Dispose(); _socket = null; }
    }

    /// <summary>
    /// Caps logged text at 300 characters: a 500-character message logs its first 300 plus "...".
    /// </summary>
    private static string Preview(string text)
    {
        if (text.Length <= 300)
            return text;
        return text.Substring(0, 300) + "...";
    }

    /// <summary>
    /// Removes exactly the callback it was created for, and only once; a second Dispose does
    /// nothing.
    /// </summary>
    private sealed class SubscriptionToken : IDisposable
    {
        private readonly KuCoinClassicPrivateWebSocketClient _client;
        private readonly string _topic;
        private readonly Action<string> _callback;
        private bool _disposed;

        public SubscriptionToken(KuCoinClassicPrivateWebSocketClient client, string topic, Action<string> callback)
        {
            _client = client;
            _topic = topic;
            _callback = callback;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _client.Unsubscribe(_topic, _callback);
        }
    }
}
