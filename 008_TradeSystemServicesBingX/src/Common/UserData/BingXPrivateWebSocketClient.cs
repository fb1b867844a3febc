/*
 * Keeps one private WebSocket connection to the BingX user data stream and routes each event to
 * the callbacks registered for its event type. Subscribe registers a callback, starts a connect
 * attempt if no socket is open, and starts a single background receive loop. ConnectAsync checks
 * credentials, gets a listen key from BingXListenKeyService, opens the socket with the key in the
 * query string, and, when subscriptions are required, sends a sub frame for every registered
 * topic. The receive loop assembles frames, decompresses binary ones, answers heartbeats and
 * passes the rest to ProcessMessage. Reconnects start from the loop on close, timeout or error, or
 * from ForceReconnect, and the _connectTaskRunning flag under _sync keeps to one attempt at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Services.BingX.Streams;

namespace TradeSystem.Services.BingX.Common.UserData;

/// <summary>
/// Приватный WebSocket-клиент BingX Perpetual User Data Stream: подключение по базовому URL с ?listenKey=...
/// Listen key передаётся в URL; binary-кадры распаковываются, heartbeat-кадры получают ответ.
/// </summary>
public sealed class BingXPrivateWebSocketClient : IDisposable
{
    // При отсутствии ключей переподключение на биржу бессмысленно — ждём появления
    // credentials (сигнал connectSignal) до интервала проверки.
    private static readonly TimeSpan NoCredentialsRetryInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The pause before a reconnect attempt, both after a receive error and inside TryReconnect.
    /// </summary>
    private const int ReconnectDelaySeconds = 3;
    /// <summary>
    /// If no frame arrives for 60 seconds, the connection is treated as dead.
    /// </summary>
    private const int ReceiveTimeoutSeconds = 60;

    private readonly string _wsBaseUrl;
    private readonly string _label;
    /// <summary>
    /// When false, no sub or unsub frames are ever sent, and the subscription keys serve only to
    /// route incoming events.
    /// </summary>
    private readonly bool _requiresSubscriptions;
    private readonly string _serviceName;
    private readonly BingXListenKeyService _listenKeyService;
    private readonly ICredentialStorage _credentialStorage;
    private readonly IConnectionStatusNotifier _statusNotifier;
    private readonly ILogger<BingXPrivateWebSocketClient> _logger;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Set when a connect attempt starts and reset when credentials are missing. The receive loop
    /// waits on it, so a new attempt wakes the loop early.
    /// </summary>
    private readonly ManualResetEventSlim _connectSignal = new(false);

    private ClientWebSocket? _socket;
    private readonly object _sync;
    /// <summary>
    /// Maps an event type to its handlers. A key is removed when its last handler unsubscribes.
    /// </summary>
    private readonly Dictionary<string, List<Action<string>>> _subscriptions;
    /// <summary>
    /// True from the moment a connect is scheduled until ConnectAsync ends on any path, so at most
    /// one attempt runs at a time.
    /// </summary>
    private bool _connectTaskRunning;
    /// <summary>
    /// When set, the receive loop waits up to 60 seconds between attempts instead of polling every
    /// 200 ms.
    /// </summary>
    private bool _waitingForCredentials;
    /// <summary>
    /// Makes the first missing-credentials attempt log a warning and later ones log at debug level,
    /// until credentials appear again.
    /// </summary>
    private bool _credentialsMissingLogged;
    /// <summary>
    /// Set once and never cleared, so each instance starts only one receive loop.
    /// </summary>
    private bool _receivingStarted;
    /// <summary>
    /// True from a successful connect until a loss is detected. It ensures a Disconnected
    /// notification follows only a Connected one, and only once.
    /// </summary>
    private bool _connected;
    private bool _disposed;
    /// <summary>
    /// Incremented atomically, so each subscribe frame gets a distinct id starting from 1.
    /// </summary>
    private int _subRequestId;

    public BingXPrivateWebSocketClient(
        string wsBaseUrl,
        string label,
        bool requiresSubscriptions,
        string serviceName,
        BingXListenKeyService listenKeyService,
        ICredentialStorage credentialStorage,
        IConnectionStatusNotifier statusNotifier,
        ILogger<BingXPrivateWebSocketClient> logger)
    {
        _wsBaseUrl = wsBaseUrl;
        _label = label;
        _requiresSubscriptions = requiresSubscriptions;
        _serviceName = serviceName;
        _listenKeyService = listenKeyService;
        _credentialStorage = credentialStorage;
        _statusNotifier = statusNotifier;
        _logger = logger;
        _cts = new CancellationTokenSource();
        _sync = new object();
        _subscriptions = new Dictionary<string, List<Action<string>>>();

        // Invalidation of the key by the keepalive service triggers a reconnect; Dispose detaches
        // this handler.
        _listenKeyService.ListenKeyInvalidated += ForceReconnect;

        _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] Client created for {Url}", _label, _wsBaseUrl);
    }

    public IDisposable Subscribe(string routingKey, Action<string> onMessage)
    {
        lock (_sync)
        {
            var isNewKey = !_subscriptions.ContainsKey(routingKey);
            if (isNewKey)
                _subscriptions[routingKey] = new List<Action<string>>();

            // Adding the same delegate twice registers it twice, and it is then invoked twice for
            // each message.
            _subscriptions[routingKey].Add(onMessage);
            _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] Subscribe: {Key}, New={IsNew}, Count={Count}",
                _label, routingKey, isNewKey, _subscriptions[routingKey].Count);

            // Only the first handler of a topic sends a frame, and only on a live connection.
            // Otherwise ConnectAsync subscribes to every stored topic after it connects.
            if (_connected && isNewKey && _requiresSubscriptions)
                SendSubscribeFrame(routingKey, "sub");
        }

        // Both calls are no-ops when a connection or the loop already exists, so repeated
        // Subscribe calls are cheap.
        EnsureConnected();
        StartReceiveLoop();

        return new SubscriptionToken(this, routingKey, onMessage);
    }

    internal void Unsubscribe(string routingKey, Action<string> onMessage)
    {
        lock (_sync)
        {
            if (!_subscriptions.TryGetValue(routingKey, out var handlers))
                return;

            // List.Remove removes only the first matching delegate, so a handler added twice needs
            // two unsubscribes.
            handlers.Remove(onMessage);
            _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] Unsubscribe: {Key}, Remaining={Count}", _label, routingKey, handlers.Count);

            if (handlers.Count == 0)
            {
                _subscriptions.Remove(routingKey);
                if (_connected && _requiresSubscriptions)
                    SendSubscribeFrame(routingKey, "unsub");
            }
        }
    }

    private void EnsureConnected()
    {
        var shouldConnect = false;

        lock (_sync)
        {
            // The flag is claimed inside the same lock that checks it, so two concurrent callers
            // cannot both start ConnectAsync.
            if (!_connectTaskRunning && (_socket == null || _socket.State != WebSocketState.Open))
            {
                _connectTaskRunning = true;
                shouldConnect = true;
            }
        }

        if (shouldConnect)
            _ = Task.Run(ConnectAsync);
    }

    private async Task ConnectAsync()
    {
        // Попытка подключения считается начатой: сигнал будит ожидающий receive-loop.
        lock (_sync)
        {
            _waitingForCredentials = false;
        }
        _connectSignal.Set();

        try
        {
            var credentials = await _credentialStorage.Get("BingX");
            // Without credentials, no listen key or socket is requested; the flags are set so the
            // receive loop slows its retries.
            if (credentials is null || !credentials.IsValid)
            {
                bool firstNotice;
                lock (_sync)
                {
                    firstNotice = !_credentialsMissingLogged;
                    _credentialsMissingLogged = true;
                    _waitingForCredentials = true;
                    _connectTaskRunning = false;
                }
                // Reset after the Set above, so the loop's next wait blocks until another
                // ConnectAsync starts or 60 seconds pass.
                _connectSignal.Reset();

                if (firstNotice)
                    _logger.LogWarning("[WebSocket] [BingX] [{Label}] [Private] Учётные данные не найдены или невалидны — ждём ключи", _label);
                else
                    _logger.LogDebug("[WebSocket] [BingX] [{Label}] [Private] Ключей по-прежнему нет, подключение пропущено", _label);
                return;
            }

            lock (_sync)
            {
                // Re-arms the warning for the next time credentials go missing.
                _credentialsMissingLogged = false;
            }

            string listenKey;
            try
            {
                // Validation runs first: if the cached key now returns 404, it is cleared, and
                // GetListenKey then creates a new one. The ForceReconnect raised by that
                // invalidation returns early because _connectTaskRunning is already true.
                await _listenKeyService.ValidateListenKeyNow();
                listenKey = await _listenKeyService.GetListenKey(_cts.Token);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[WebSocket] [BingX] [{Label}] [Private] Не удалось получить listenKey", _label);
                // Clearing the flag lets TryReconnect in the receive loop schedule a later
                // attempt.
                lock (_sync) { _connectTaskRunning = false; }
                return;
            }

            var url = _wsBaseUrl + "?listenKey=" + listenKey;
            // Only the base URL is logged, so the listen key stays out of the logs.
            _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] Подключение к {Url}...", _label, _wsBaseUrl);

            var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri(url), _cts.Token);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                _logger.LogError(ex, "[WebSocket] [BingX] [{Label}] [Private] Ошибка подключения", _label);
                lock (_sync) { _connectTaskRunning = false; }
                return;
            }

            string[] keys;
            lock (_sync)
            {
                // Any earlier socket is disposed and replaced under the lock, so the receive loop
                // and SendRaw see the new one on their next read.
                _socket?.Dispose();
                _socket = socket;
                _connected = true;
                _connectTaskRunning = false;
                // The topic snapshot allows the frames to be sent outside the lock.
                keys = _subscriptions.Keys.ToArray();
            }

            _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] Подключено. Подписок: {Count}", _label, keys.Length);

            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, _serviceName));

            if (_requiresSubscriptions)
            {
                foreach (var key in keys)
                    SendSubscribeFrame(key, "sub");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WebSocket] [BingX] [{Label}] [Private] Необработанная ошибка при подключении", _label);
            lock (_sync) { _connectTaskRunning = false; }
        }
    }

    private void StartReceiveLoop()
    {
        lock (_sync)
        {
            if (_receivingStarted)
                return;
            _receivingStarted = true;
        }

        // ReceiveLoop is synchronous and blocks on GetResult, so it holds one pool thread for the
        // lifetime of the instance.
        _ = Task.Run(ReceiveLoop, _cts.Token);
    }

    private void ReceiveLoop()
    {
        _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] Receive loop запущен", _label);

        // This 64 KiB buffer is reused for every read; longer messages are assembled across
        // several reads in the MemoryStream.
        var buffer = new byte[65536];
        while (!_disposed && !_cts.IsCancellationRequested)
        {
            try
            {
                ClientWebSocket? socket;
                lock (_sync)
                {
                    socket = _socket;
                }

                // With no open socket, the loop waits and then asks TryReconnect to start an
                // attempt, which it skips if one is already running.
                if (socket is null || socket.State != WebSocketState.Open)
                {
                    bool awaitCredentials;
                    lock (_sync)
                    {
                        awaitCredentials = _waitingForCredentials;
                    }

                    if (awaitCredentials)
                    {
                        // Ключей нет — не повторяем попытки подряд. Ждём сигнал
                        // новой попытки подключения либо редкий интервал проверки.
                        WaitHandle.WaitAny(new[] { _connectSignal.WaitHandle, _cts.Token.WaitHandle }, NoCredentialsRetryInterval);
                    }
                    else
                    {
                        // A short poll while an attempt is probably in progress.
                        Thread.Sleep(200);
                    }
                    TryReconnect();
                    continue;
                }

                using var ms = new System.IO.MemoryStream();
                WebSocketReceiveResult? result = null;
                var closed = false;
                do
                {
                    try
                    {
                        // Linked to _cts, so either Dispose or the 60-second timeout ends a
                        // pending receive.
                        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        timeoutCts.CancelAfter(TimeSpan.FromSeconds(ReceiveTimeoutSeconds));
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeoutCts.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // Таймаут ReceiveAsync: сервер/прокси могут полуоткрыть TCP, из-за
                        // чего socket.State всё ещё Open, а данные не приходят — принудительно
                        // переподключаемся, чтобы разорвать зависший сокет.
                        _logger.LogWarning("[WebSocket] [BingX] [{Label}] [Private] Таймаут ReceiveAsync — соединение мертво", _label);
                        // The outer catch below handles this: it reports Disconnected, waits 3
                        // seconds and calls TryReconnect.
                        throw new WebSocketException("Receive timeout");
                    }
                    if (result is null || result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning("[WebSocket] [BingX] [{Label}] [Private] Соединение закрыто сервером", _label);
                        // After the close frame, the next pass sees a socket that is not open and
                        // goes through the wait-and-reconnect branch.
                        TryReconnect();
                        closed = true;
                        break;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (closed)
                    continue;

                var data = ms.ToArray().AsMemory();
                // Binary frames are decompressed and text frames are read as UTF-8. An empty
                // result is dropped.
                var message = result!.MessageType == WebSocketMessageType.Binary
                    ? BingXWsCodec.TryDecompress(data)
                    : Encoding.UTF8.GetString(data.Span);

                if (string.IsNullOrEmpty(message))
                    continue;

                // A heartbeat gets its reply and is never passed to the handlers.
                var heartbeat = BingXExchangeProtocol.Instance.GetHeartbeatReply(data, message);
                if (heartbeat != null)
                {
                    SendRaw(heartbeat);
                    continue;
                }

                ProcessMessage(message);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Errors raised after Dispose or cancellation end the loop without logging.
                if (!_disposed && !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "[WebSocket] [BingX] [{Label}] [Private] Ошибка в receive loop, переподключение...", _label);
                    bool wasConnected;
                    // _connected is read and cleared in one step, so the Disconnected notification
                    // is sent only once per loss.
                    lock (_sync) { wasConnected = _connected; _connected = false; }
                    if (wasConnected)
                        _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Disconnected, _serviceName));
                    Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
                    TryReconnect();
                }
            }
        }
    }

    private void TryReconnect()
    {
        bool shouldReconnect;
        var wasConnected = false;
        lock (_sync)
        {
            // All conditions are checked and the flag is claimed under one lock, so the loop and
            // ForceReconnect cannot both start ConnectAsync.
            shouldReconnect = !_connectTaskRunning && !_disposed && !_cts.IsCancellationRequested &&
                              (_socket == null || _socket.State != WebSocketState.Open);
            if (shouldReconnect)
            {
                _connectTaskRunning = true;
                wasConnected = _connected;
                _connected = false;
            }
        }

        if (wasConnected)
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Disconnected, _serviceName));

        if (shouldReconnect)
        {
            // The sleep blocks the calling thread, usually the receive loop, for 3 seconds before
            // the attempt starts.
            Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
            _ = Task.Run(ConnectAsync);
        }
    }

    private void ProcessMessage(string json)
    {
        try
        {
            // User Data: топик в dataType (ACCOUNT_UPDATE, ORDER_TRADE_UPDATE, listenKeyExpired) или в e.
            string? eventType = null;

            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return;

                // dataType takes precedence over e. For example, {"e":"ORDER_TRADE_UPDATE"} routes
                // to "ORDER_TRADE_UPDATE" only when the message has no string dataType.
                if (root.TryGetProperty("dataType", out var dataTypeEl) && dataTypeEl.ValueKind == JsonValueKind.String)
                {
                    eventType = dataTypeEl.GetString();
                }
                else if (root.TryGetProperty("e", out var eEl) && eEl.ValueKind == JsonValueKind.String)
                {
                    eventType = eEl.GetString();
                }

                if (eventType == "listenKeyExpired")
                {
                    _logger.LogWarning("[WebSocket] [BingX] [{Label}] [Private] listenKeyExpired — пересоздаём ключ и соединение", _label);
                    // The key is discarded before the reconnect, so ConnectAsync's GetListenKey
                    // creates a fresh key instead of reusing the expired one.
                    _listenKeyService.DiscardListenKey();
                    ForceReconnect();
                    return;
                }

                // A missing or zero code is ignored, and only a non-zero code is logged.
                if (eventType == null)
                {
                    // Ответы на кадры подписки/отписки: {"code":0,...} или код ошибки.
                    if (root.TryGetProperty("code", out var codeEl) &&
                        BingXWsCodec.TryReadInt64(codeEl, out var code) && code != 0)
                    {
                        _logger.LogError(
                            "[WebSocket] [BingX] [{Label}] [Private] Error frame: {Json}",
                            _label, json.Length > 500 ? json[..500] + "..." : json);
                    }
                    return;
                }
            }

            List<Action<string>>? callbacks;
            lock (_sync)
            {
                // The handler list is copied under the lock and iterated outside it, so a concurrent
                // Subscribe or Unsubscribe on the same topic cannot change it during the loop.
                callbacks = _subscriptions.TryGetValue(eventType, out var list) ? list.ToList() : null;
            }

            if (callbacks == null)
                return;

            // Each handler receives the full raw JSON, and a handler that throws does not stop the
            // ones after it.
            foreach (var callback in callbacks)
            {
                try
                {
                    callback(json);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[WebSocket] [BingX] [{Label}] [Private] Ошибка в callback для {Key}", _label, eventType);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WebSocket] [BingX] [{Label}] [Private] Ошибка обработки сообщения: {Preview}",
                _label, json.Length > 300 ? json[..300] + "..." : json);
        }
    }

    /// <summary>Кадры подписки (только корневой топик): {"id","reqType","dataType"} без params.</summary>
    private void SendSubscribeFrame(string dataType, string reqType)
    {
        var id = Interlocked.Increment(ref _subRequestId);
        // For id 1, "sub" and "ACCOUNT_UPDATE", this sends
        // {"id":"1","reqType":"sub","dataType":"ACCOUNT_UPDATE"}.
        SendRaw($"{{\"id\":\"{id}\",\"reqType\":\"{reqType}\",\"dataType\":\"{dataType}\"}}");
    }

    private void SendRaw(string message)
    {
        ClientWebSocket? socket;
        lock (_sync)
        {
            socket = _socket;
        }

        // Frames sent without an open socket are dropped. ConnectAsync resends sub frames for all
        // topics on the next connect.
        if (socket is null || socket.State != WebSocketState.Open)
            return;

        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            // Blocks until the send completes; Subscribe and Unsubscribe call this while holding
            // _sync.
            socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token)
                  .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WebSocket] [BingX] [{Label}] [Private] Ошибка отправки сообщения", _label);
        }
    }

    public void ForceReconnect()
    {
        bool wasConnected;
        lock (_sync)
        {
            if (_disposed)
                return;

            // Returning here also absorbs the invalidation that ValidateListenKeyNow raises during
            // ConnectAsync.
            if (_connectTaskRunning)
            {
                _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] ForceReconnect: подключение уже выполняется — пропуск", _label);
                return;
            }

            _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] ForceReconnect запрошен", _label);
            wasConnected = _connected;
            _connected = false;
            _connectTaskRunning = true;
        }

        if (wasConnected)
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Disconnected, _serviceName));

        try
        {
            // Abort makes the receive loop's pending ReceiveAsync fail. The loop then calls
            // TryReconnect, which does nothing because this attempt already holds the flag.
            _socket?.Abort();
        }
        catch
        {
            // ignored
        }

        // ConnectAsync disposes the aborted socket when it installs the new one.
        _ = Task.Run(ConnectAsync);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before cancelling, so the receive loop and ForceReconnect stop promptly.
        _disposed = true;
        _listenKeyService.ListenKeyInvalidated -= ForceReconnect;
        // Cancelling ends a pending receive, the credentials wait and any in-flight ConnectAsync.
        _cts.Cancel();
        _cts.Dispose();

        lock (_sync)
        {
            _socket?.Dispose();
            _socket = null;
        }

        _logger.LogInformation("[WebSocket] [BingX] [{Label}] [Private] Disposed", _label);
    }

    /// <summary>
    /// Represents one handler registration. Only its first Dispose removes that delegate, and later
    /// calls do nothing.
    /// </summary>
    private sealed class SubscriptionToken : IDisposable
    {
        private readonly BingXPrivateWebSocketClient _client;
        private readonly string _routingKey;
        private readonly Action<string> _callback;
        private bool _disposed;

        public SubscriptionToken(BingXPrivateWebSocketClient client, string routingKey, Action<string> callback)
        {
            _client = client;
            _routingKey = routingKey;
            _callback = callback;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _client.Unsubscribe(_routingKey, _callback);
        }
    }
}
