/*
 * Maintains one authenticated user-data WebSocket and hands each message to callbacks keyed by its
 * "e" field. The first Subscribe on a live client starts RunAsync, a loop that waits for valid
 * credentials, gets a listen key over signed HTTP, connects to the base URL plus that key, runs
 * ReceiveLoopAsync until the socket ends, then pauses and starts again. While a connection is up,
 * a timer calls KeepAliveAsync to extend the key. A failed extension, a listenKeyExpired message
 * or ForceReconnect aborts the socket, so the loop fetches a fresh key. Status changes go to the
 * notifier, which tells a first connect apart from reconnects with an attempt count; _sync guards
 * the subscription map, the current socket and key, and the counters.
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

namespace TradeSystem.Services.Aster.Common.UserData;

/// <summary>
/// Приватный WebSocket-клиент Aster User Data Stream (spot или USDT-M futures).
/// Listen key создаётся подписанным <c>POST {listenKeyPath}</c> через
/// <see cref="AsterAuthenticatedHttpService"/>, продлевается <c>PUT</c> раз в 30 минут;
/// подключение — <c>{wsBaseUrl}/{listenKey}</c>. Сообщения раздаются подписчикам по полю <c>"e"</c>
/// (executionReport, outboundAccountPosition, ORDER_TRADE_UPDATE, ACCOUNT_UPDATE, MARGIN_CALL);
/// <c>listenKeyExpired</c> — новый ключ и переподключение.
/// </summary>
public sealed class AsterPrivateWebSocketClient : IDisposable
{
    private const string ExchangeId = "Aster";
    private const string ListenKeyExpiredEvent = "listenKeyExpired";

    // Без ключей переподключаться бессмысленно — ждём сигнал connectSignal (ключи сохранены
    // или новая подписка) до интервала проверки.
    private static readonly TimeSpan NoCredentialsRetryInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Fixed pause after a failed key request, a failed connect or a dropped connection; it stays 3
    /// s whatever _reconnectAttempt is.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
    // Listen key живёт 60 минут; продлеваем вдвое чаще.
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromMinutes(30);

    private readonly string _wsBaseUrl;
    private readonly string _listenKeyPath;
    private readonly string _label;
    private readonly string _serviceName;
    private readonly AsterAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly IConnectionStatusNotifier _statusNotifier;
    private readonly ILogger<AsterPrivateWebSocketClient> _logger;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    /// <summary>
    /// Handler lists are copied under the lock and invoked outside it, so a callback may subscribe
    /// or unsubscribe while a message is being delivered.
    /// </summary>
    private readonly Dictionary<string, List<Action<string>>> _subscriptions = new();
    /// <summary>
    /// Created disarmed; it runs only while a connection is up.
    /// </summary>
    private readonly Timer _keepAliveTimer;
    /// <summary>
    /// Manual-reset signal, set by Subscribe and by credential changes and reset at the top of each
    /// loop pass.
    /// </summary>
    private readonly ManualResetEventSlim _connectSignal = new(false);

    private ClientWebSocket? _socket;
    /// <summary>
    /// Key of the current connection, read by KeepAliveAsync for the PUT.
    /// </summary>
    private string? _listenKey;
    /// <summary>
    /// Set once and never cleared, so RunAsync starts at most once per instance.
    /// </summary>
    private bool _loopRunning;
    /// <summary>
    /// Decides whether a connect is reported as Connected or Reconnected, and whether failures
    /// report Reconnecting at all.
    /// </summary>
    private bool _everConnected;
    private bool _credentialsMissingLogged;
    /// <summary>
    /// Failures since the last successful connect; reported with Reconnecting and Reconnected and
    /// reset on each connect.
    /// </summary>
    private int _reconnectAttempt;
    private bool _disposed;

    public AsterPrivateWebSocketClient(
        string wsBaseUrl,
        string listenKeyPath,
        string label,
        string serviceName,
        AsterAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        IConnectionStatusNotifier statusNotifier,
        ILogger<AsterPrivateWebSocketClient> logger)
    {
        // The trailing slash is trimmed so that appending "/" and the listen key gives a single
        // separator.
        _wsBaseUrl = wsBaseUrl.TrimEnd('/');
        _listenKeyPath = listenKeyPath;
        _label = label;
        _serviceName = serviceName;
        _http = http;
        _credentialStorage = credentialStorage;
        _statusNotifier = statusNotifier;
        _logger = logger;
        // The timer discards the returned task; KeepAliveAsync catches its own exceptions.
        _keepAliveTimer = new Timer(_ => _ = KeepAliveAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // A credential change wakes a loop that is waiting for keys; Dispose removes this handler
        // again.
        _credentialStorage.CredentialsChanged += _connectSignal.Set;

        _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] Client created for {Url}", _label, _wsBaseUrl);
    }

    /// <summary>
    /// Подписка на событие по значению поля <c>"e"</c>. Первая подписка запускает подключение;
    /// отписка — через возвращённый токен.
    /// </summary>
    public IDisposable Subscribe(string eventType, Action<string> onMessage)
    {
        bool startLoop;
        lock (_sync)
        {
            if (!_subscriptions.TryGetValue(eventType, out var handlers))
            {
                handlers = new List<Action<string>>();
                _subscriptions[eventType] = handlers;
            }

            // The same delegate can be added twice and is then invoked twice; each token removes
            // one occurrence.
            handlers.Add(onMessage);
            _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] Subscribe: {Event}, Count={Count}",
                _label, eventType, handlers.Count);

            // Only the first subscription on a non-disposed client launches the loop; later ones
            // only add handlers.
            startLoop = !_loopRunning && !_disposed;
            if (startLoop)
                _loopRunning = true;
        }

        // Wakes a loop waiting for credentials so it checks again right away instead of after the
        // 60 s timeout.
        _connectSignal.Set();
        if (startLoop)
            _ = Task.Run(RunAsync);

        return new SubscriptionToken(this, eventType, onMessage);
    }

    private void Unsubscribe(string eventType, Action<string> onMessage)
    {
        lock (_sync)
        {
            if (!_subscriptions.TryGetValue(eventType, out var handlers))
                return;

            // List.Remove drops the first matching delegate. When the last handler goes, the key
            // is removed and messages of that type are ignored, but the connection stays open.
            handlers.Remove(onMessage);
            if (handlers.Count == 0)
                _subscriptions.Remove(eventType);

            _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] Unsubscribe: {Event}, Remaining={Count}",
                _label, eventType, handlers.Count);
        }
    }

    /// <summary>
    /// Рвёт текущее соединение; цикл подключения получает новый listen key и подключается заново.
    /// </summary>
    public void ForceReconnect()
    {
        ClientWebSocket? socket;
        lock (_sync)
        {
            if (_disposed)
                return;
            // The socket is read under the lock and aborted outside it. Once ReceiveLoopAsync
            // returns, RunAsync reconnects with a new key.
            socket = _socket;
        }

        _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] ForceReconnect запрошен", _label);
        try
        {
            socket?.Abort();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Цикл жизни соединения: ключи → listen key → подключение → приём до обрыва → пауза → заново.
    /// </summary>
    private async Task RunAsync()
    {
        var token = _cts.Token;
        while (!token.IsCancellationRequested)
        {
            // Сброс до проверки ключей, чтобы сигнал, поданный после неё, не потерялся.
            _connectSignal.Reset();
            // Credentials are read again on every pass, so changed keys are used for the next
            // connection.
            var credentials = await _credentialStorage.Get(ExchangeId).ConfigureAwait(false);
            if (credentials is null || !credentials.IsValid)
            {
                // Warns once per stretch of missing credentials; the flag resets once valid keys
                // turn up.
                if (!_credentialsMissingLogged)
                {
                    _credentialsMissingLogged = true;
                    _logger.LogWarning("[WebSocket] [Aster] [{Label}] [Private] Учётные данные не найдены или невалидны — ждём ключи", _label);
                }

                // A synchronous wait that blocks this pool thread for up to 60 s, waking early on
                // the connect signal or on cancellation.
                WaitHandle.WaitAny(new[] { _connectSignal.WaitHandle, token.WaitHandle }, NoCredentialsRetryInterval);
                if (token.IsCancellationRequested)
                    return;
                continue;
            }

            _credentialsMissingLogged = false;

            string listenKey;
            try
            {
                // POST without parameters; the response document is disposed once the key has been
                // read.
                using var doc = await _http.PostAsync(_listenKeyPath, null, credentials, token).ConfigureAwait(false);
                listenKey = AsterJson.ReadString(doc.RootElement, "listenKey") ?? string.Empty;
                // An empty key is handled like any other failure: logged, reported as
                // Reconnecting, and retried after the delay.
                if (listenKey.Length == 0)
                    throw new InvalidOperationException("Aster: пустой listenKey в ответе " + _listenKeyPath);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[WebSocket] [Aster] [{Label}] [Private] Не удалось получить listenKey", _label);
                NotifyLost();
                if (!await DelayAsync(ReconnectDelay, token).ConfigureAwait(false))
                    return;
                continue;
            }

            // A new ClientWebSocket is made for each attempt, because one instance can only
            // connect once.
            var socket = new ClientWebSocket();
            try
            {
                // Ключ идёт в путь URL; в лог пишем только базовый адрес.
                _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] Подключение к {Url}...", _label, _wsBaseUrl);
                await socket.ConnectAsync(new Uri(_wsBaseUrl + "/" + listenKey), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                socket.Dispose();
                return;
            }
            catch (Exception ex)
            {
                socket.Dispose();
                _logger.LogError(ex, "[WebSocket] [Aster] [{Label}] [Private] Ошибка подключения", _label);
                NotifyLost();
                if (!await DelayAsync(ReconnectDelay, token).ConfigureAwait(false))
                    return;
                continue;
            }

            bool wasConnected;
            int attempt;
            lock (_sync)
            {
                // Published under the lock so that ForceReconnect, KeepAliveAsync and Dispose see
                // the current socket and key.
                _socket = socket;
                _listenKey = listenKey;
                wasConnected = _everConnected;
                _everConnected = true;
                // The attempt count is captured before the reset so that the Reconnected notice
                // can carry it.
                attempt = _reconnectAttempt;
                _reconnectAttempt = 0;
            }

            // The first extension fires one interval after connecting and then repeats at the same
            // interval.
            _keepAliveTimer.Change(KeepAliveInterval, KeepAliveInterval);
            _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] Подключено", _label);
            _statusNotifier.Notify(new ConnectionStatusInfo(
                wasConnected ? ConnectionState.Reconnected : ConnectionState.Connected,
                _serviceName,
                wasConnected ? attempt : 0));

            // Returns on a server close, an error, cancellation, or when the socket is no longer
            // Open.
            await ReceiveLoopAsync(socket, token).ConfigureAwait(false);

            // Keep-alive is disarmed while disconnected and armed again on the next connect.
            _keepAliveTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            lock (_sync)
            {
                // Cleared only if still current; Dispose may already have taken and nulled it.
                if (ReferenceEquals(_socket, socket))
                    _socket = null;
            }

            socket.Dispose();
            if (token.IsCancellationRequested)
                return;

            // Every ended connection counts as lost, including ones ended on purpose by
            // ForceReconnect.
            NotifyLost();
            if (!await DelayAsync(ReconnectDelay, token).ConfigureAwait(false))
                return;
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        // Receives in chunks of up to 64 KiB; a longer message is assembled across reads in the
        // memory stream.
        var buffer = new byte[65536];
        using var ms = new System.IO.MemoryStream();
        try
        {
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // The stream is reused for each message, and resetting its length discards the
                // previous one.
                ms.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    // A close frame ends the loop at once, and any partly received message is
                    // dropped.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning("[WebSocket] [Aster] [{Label}] [Private] Соединение закрыто сервером", _label);
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // GetBuffer avoids a copy; only the first Length bytes are valid.
                var message = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                if (message.Length > 0)
                    ProcessMessage(message);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Network and other failures are logged unless shutdown is under way; RunAsync then
            // handles the reconnect.
            if (!token.IsCancellationRequested)
                _logger.LogWarning(ex, "[WebSocket] [Aster] [{Label}] [Private] Ошибка в receive loop, переподключение...", _label);
        }
    }

    private void ProcessMessage(string json)
    {
        string? eventType;
        try
        {
            // Parsed only to read "e"; subscribers get the raw JSON string and parse it
            // themselves.
            using var doc = JsonDocument.Parse(json);
            eventType = AsterJson.ReadString(doc.RootElement, "e");
        }
        catch (JsonException ex)
        {
            // The preview is capped at 300 characters: a 500-character message logs its first 300
            // plus "...".
            _logger.LogWarning(ex, "[WebSocket] [Aster] [{Label}] [Private] Ошибка разбора сообщения: {Preview}",
                _label, json.Length > 300 ? json[..300] + "..." : json);
            return;
        }

        // A message without a readable event type is dropped.
        if (eventType is null)
            return;

        // Handled here and never passed to subscribers, even if someone subscribed to this event
        // name.
        if (eventType == ListenKeyExpiredEvent)
        {
            _logger.LogWarning("[WebSocket] [Aster] [{Label}] [Private] listenKeyExpired — новый ключ и переподключение", _label);
            ForceReconnect();
            return;
        }

        Action<string>[] callbacks;
        lock (_sync)
        {
            if (!_subscriptions.TryGetValue(eventType, out var handlers))
                return;
            // Copied so the callbacks run outside the lock.
            callbacks = handlers.ToArray();
        }

        foreach (var callback in callbacks)
        {
            // Ошибка одного подписчика не мешает остальным.
            try
            {
                // Callbacks run one after another on the receive thread, so a slow one delays
                // reading the next message.
                callback(json);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[WebSocket] [Aster] [{Label}] [Private] Ошибка в callback для {Event}", _label, eventType);
            }
        }
    }

    /// <summary>Продление listen key; неудача — переподключение с новым ключом.</summary>
    private async Task KeepAliveAsync()
    {
        string? listenKey;
        lock (_sync)
        {
            listenKey = _listenKey;
        }

        // Nothing to extend before the first connect or after Dispose; _disposed is read here
        // without the lock.
        if (listenKey is null || _disposed)
            return;

        try
        {
            var credentials = await _credentialStorage.Get(ExchangeId).ConfigureAwait(false);
            // Missing credentials skip this extension silently; the timer tries again at the next
            // interval.
            if (credentials is null || !credentials.IsValid)
                return;

            // PUT carrying the key as the "listenKey" parameter; the response is disposed unread.
            using var _ = await _http.PutAsync(_listenKeyPath,
                new Dictionary<string, string> { ["listenKey"] = listenKey }, credentials, _cts.Token).ConfigureAwait(false);
            _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] listenKey продлён", _label);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[WebSocket] [Aster] [{Label}] [Private] Не удалось продлить listenKey — переподключение", _label);
            // Any failure aborts the socket, so RunAsync gets a brand-new key instead of retrying
            // the old one.
            ForceReconnect();
        }
    }

    private void NotifyLost()
    {
        int attempt;
        bool everConnected;
        lock (_sync)
        {
            everConnected = _everConnected;
            // Pre-increment, so the first failure after a connect reports attempt 1.
            attempt = ++_reconnectAttempt;
        }

        // Before the first successful connect, failures are counted but not reported.
        if (everConnected)
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Reconnecting, _serviceName, attempt));
    }

    /// <summary>
    /// Returns false on cancellation so that callers can leave their loop.
    /// </summary>
    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        ClientWebSocket? socket;
        lock (_sync)
        {
            if (_disposed)
                return;
            // Set under the lock, so Subscribe starts no loop afterwards and ForceReconnect does
            // nothing.
            _disposed = true;
            socket = _socket;
            _socket = null;
        }

        _credentialStorage.CredentialsChanged -= _connectSignal.Set;
        _keepAliveTimer.Dispose();
        // Cancelling ends the credentials wait, retry delays, HTTP calls and the receive in
        // RunAsync.
        _cts.Cancel();
        try
        {
            // Exceptions from tearing down the socket are swallowed during shutdown.
            socket?.Abort();
            socket?.Dispose();
        }
        catch
        {
            // ignored
        }

        _logger.LogInformation("[WebSocket] [Aster] [{Label}] [Private] Disposed", _label);
    }

    private sealed class SubscriptionToken : IDisposable
    {
        private readonly AsterPrivateWebSocketClient _client;
        private readonly string _eventType;
        private readonly Action<string> _callback;
        private bool _disposed;

        public SubscriptionToken(AsterPrivateWebSocketClient client, string eventType, Action<string> callback)
        {
            _client = client;
            _eventType = eventType;
            _callback = callback;
        }

        public void Dispose()
        {
            // Disposing the token twice removes its handler only once.
            if (_disposed)
                return;
            _disposed = true;
            _client.Unsubscribe(_eventType, _callback);
        }
    }
}
