/*
 * Keeps one private WebSocket connection that subscribes a single wallet address to four user
 * channels, and passes each incoming message to the callbacks registered under its "channel"
 * value. Subscribe stores a callback, then starts the connect task and one long-lived receive
 * loop. ConnectAsync reads credentials, opens the socket and sends the subscribe messages, and
 * only then publishes the socket; the first success also starts the ping loop. The receive loop
 * re-reads the published socket on each pass and reassembles frames into messages. On close, error
 * or timeout it clears the socket and asks TryReconnect for a delayed attempt. Shared fields are
 * read and written under _sync, and a credentials change tears the socket down and reconnects at
 * once.
 */
using System;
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
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Hyperliquid.Common.Private
{
    /// <summary>
    /// Приватный WebSocket-клиент Hyperliquid. Подписки per user:
    /// orderUpdates, userFills, clearinghouseState (perp-баланс), spotState (spot-баланс) —
    /// баланс Unified Account = spot + perps независимо. Подключение откладывается до первой подписки,
    /// адрес берётся из хранилища при подключении.
    /// </summary>
    public sealed class HyperliquidPrivateWebSocketClient : IDisposable
    {
        /// <summary>
        /// Delay, in seconds, that TryReconnect waits before calling ConnectAsync when it is not
        /// asked for an immediate attempt.
        /// </summary>
        private const int ReconnectDelaySeconds = 3;

        // Биржа закрывает соединение без сообщений за ~60 с (idle-disconnect).
        private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Interval of the JSON {"method":"ping"} message; ProcessMessage drops the server's "pong"
        /// replies.
        /// </summary>
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Longest the receive loop sleeps between connect retries while credentials are missing or
        /// invalid; a set _connectSignal or cancellation ends the wait sooner.
        /// </summary>
        private static readonly TimeSpan NoCredentialsRetryInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Every connect subscribes all four channels for the same user, whatever channels callers
        /// registered. A callback fires only when an incoming message's channel equals its key in
        /// _subscriptions.
        /// </summary>
        private static readonly string[] UserChannels = ["orderUpdates", "userFills", "clearinghouseState", "spotState"];
        private const string Tag = "[WebSocket] [Hyperliquid] [Private]";

        private readonly string _wsUrl;
        private readonly string _serviceName;
        private readonly ICredentialStorage _credentialStorage;
        private readonly IConnectionStatusNotifier _statusNotifier;
        private readonly ILogger<HyperliquidPrivateWebSocketClient> _logger;
        /// <summary>
        /// Cancelled only in Dispose; it stops the ping loop, the receive loop and any pending
        /// delay, send or receive.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Guards the mutable fields below and the subscription map; no await happens while it is
        /// held.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Lists may hold the same callback more than once. ProcessMessage copies a list before
        /// invoking it, so callbacks run outside the lock.
        /// </summary>
        private readonly Dictionary<string, List<Action<string>>> _subscriptions =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Set when a connect attempt starts or a reconnect is forced, and reset when credentials
        /// are missing. The receive loop blocks on it instead of polling.
        /// </summary>
        private readonly ManualResetEventSlim _connectSignal = new(false);
        /// <summary>
        /// Held around each ping send in the ping loop.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        /// <summary>
        /// Published only after the connection and all subscribe sends succeed, so a non-null
        /// socket here has had its user subscriptions sent.
        /// </summary>
        private ClientWebSocket? _socket;
        private string? _subscribedUser;
        /// <summary>
        /// True from the moment EnsureConnected or TryReconnect claims a connect until ConnectAsync
        /// finishes, so attempts don't overlap.
        /// </summary>
        private bool _connectTaskRunning;
        /// <summary>
        /// Switches the receive loop from 200 ms polling to waiting on _connectSignal.
        /// </summary>
        private bool _waitingForCredentials;
        /// <summary>
        /// Makes the missing-credentials warning appear once per streak of failed attempts.
        /// </summary>
        private bool _credentialsMissingLogged;
        /// <summary>
        /// Together with _pingStarted, keeps each background loop to a single start for the
        /// client's lifetime.
        /// </summary>
        private bool _receivingStarted;
        private bool _pingStarted;
        /// <summary>
        /// Separates the first Connected notification from later Reconnected ones.
        /// </summary>
        private bool _wasConnected;
        /// <summary>
        /// Counts disconnects since the last successful connect, is reported with Reconnecting, and
        /// is reset to 0 on success.
        /// </summary>
        private int _reconnectAttempt;
        private bool _disposed;

        /// <param name="wsUrl">Приватный WebSocket-endpoint (wss://api.hyperliquid(-testnet).xyz/ws).</param>
        /// <param name="serviceName">Имя биржи для статуса соединения ("Hyperliquid").</param>
        public HyperliquidPrivateWebSocketClient(
            string wsUrl,
            string serviceName,
            ICredentialStorage credentialStorage,
            IConnectionStatusNotifier statusNotifier,
            ILogger<HyperliquidPrivateWebSocketClient> logger)
        {
            _wsUrl = wsUrl;
            _serviceName = serviceName;
            _credentialStorage = credentialStorage;
            _statusNotifier = statusNotifier;
            _logger = logger;

            // The handler forces a reconnect so that the new wallet address gets subscribed; it is
            // detached in Dispose.
            _credentialStorage.CredentialsChanged += OnCredentialsChanged;
            _logger.LogInformation(Tag + " Client created for {Url}", _wsUrl);
        }

        /// <summary>Адрес, на который оформлены текущие подписки (null — соединение неактивно).</summary>
        public string? SubscribedUser
        {
            // Set only after a successful connect; cleared by ForceReconnect or when the current
            // socket disconnects.
            get { lock (_sync) { return _subscribedUser; } }
        }

        /// <summary>
        /// Подписывается на канал пользователя. Первая подписка запускает соединение; после
        /// переподключения подписки оформляются заново. Dispose токена — отписка.
        /// </summary>
        public IDisposable Subscribe(string channel, Action<string> onData)
        {
            // Adding the same callback twice registers it twice; each token's Unsubscribe then
            // removes one occurrence.
            lock (_sync)
            {
                if (!_subscriptions.TryGetValue(channel, out var list))
                {
                    list = new List<Action<string>>();
                    _subscriptions[channel] = list;
                }
                list.Add(onData);
                _logger.LogInformation(Tag + " Subscribe: {Channel}, Count={Count}", channel, list.Count);
            }

            // Both calls check their flags, so later Subscribe calls start nothing while a
            // connection is open or being opened, and the receive loop is never started twice.
            EnsureConnected();
            StartReceiveLoop();
            // Disposing the token only removes the local callback; the server-side subscriptions
            // and the socket stay in place.
            return new SubscriptionToken(this, channel, onData);
        }

        /// <summary>Принудительно разрывает соединение и переподключается (чтобы подхватить новые ключи).</summary>
        public void ForceReconnect()
        {
            ClientWebSocket? toClose;
            lock (_sync)
            {
                // The socket is detached under the lock before disposal, so the loops see null and
                // OnDisconnected's reference check leaves any newer socket alone.
                toClose = _socket;
                _socket = null;
                _subscribedUser = null;
            }

            toClose?.Dispose();
            // Wakes a receive loop that is waiting for credentials, so it does not sleep for up to
            // 60 s.
            _connectSignal.Set();
            // An immediate attempt skips the 3 s delay, but it still does nothing if a connect is
            // already in flight.
            TryReconnect(immediate: true);
        }

        private void OnCredentialsChanged()
        {
            _logger.LogInformation(Tag + " Учётные данные изменились — переподключение");
            ForceReconnect();
        }

        private void Unsubscribe(string channel, Action<string> onData)
        {
            lock (_sync)
            {
                // Unknown channels are ignored. Empty lists are removed, so the map holds only
                // channels that have listeners.
                if (!_subscriptions.TryGetValue(channel, out var list)) return;
                list.Remove(onData);
                if (list.Count == 0)
                    _subscriptions.Remove(channel);
            }
        }

        private void EnsureConnected()
        {
            bool shouldStart;
            lock (_sync)
            {
                // Checks and claims _connectTaskRunning in one locked step, so concurrent
                // Subscribe calls start only one ConnectAsync.
                shouldStart = !_connectTaskRunning && !_disposed &&
                              (_socket == null || _socket.State != WebSocketState.Open);
                if (shouldStart)
                    _connectTaskRunning = true;
            }

            if (shouldStart)
                _ = Task.Run(ConnectAsync);
        }

        private async Task ConnectAsync()
        {
            // Cleared first, so the receive loop goes back to short polling while this attempt
            // runs; it is set again below if credentials are still missing.
            lock (_sync)
                _waitingForCredentials = false;
            _connectSignal.Set();

            try
            {
                // If credentials are missing or invalid, this path marks the client as waiting,
                // releases the claim, resets the signal and returns without a socket. The receive
                // loop then waits up to 60 s, or until signalled, before TryReconnect tries again.
                var credentials = await _credentialStorage.Get("Hyperliquid").ConfigureAwait(false);
                if (credentials is not HyperliquidCredentials hl || !hl.IsValid)
                {
                    bool wasLogged;
                    lock (_sync)
                    {
                        wasLogged = _credentialsMissingLogged;
                        _credentialsMissingLogged = true;
                        _waitingForCredentials = true;
                        _connectTaskRunning = false;
                    }
                    // Reset after the flags, so the receive loop's next WaitAny blocks until
                    // ForceReconnect sets the signal or 60 s pass.
                    _connectSignal.Reset();

                    if (!wasLogged)
                        _logger.LogWarning(Tag + " Учётные данные не найдены или невалидны — ждём ключи");
                    return;
                }
                // Cleared so that a later loss of credentials logs the warning again.
                lock (_sync)
                    _credentialsMissingLogged = false;

                // Normalised so the subscribe messages and SubscribedUser share one lowercase
                // form; for example " 0xAbC" becomes "0xabc".
                var user = hl.WalletAddress.Trim().ToLowerInvariant();
                var socket = new ClientWebSocket();
                // Protocol-level keep-alive, running alongside the JSON ping loop.
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);

                _logger.LogInformation(Tag + " Подключение к {Url} для {User}…", _wsUrl, Mask(user));

                try
                {
                    await socket.ConnectAsync(new Uri(_wsUrl), _cts.Token).ConfigureAwait(false);

                    // {"method":"subscribe","subscription":{"type":"orderUpdates","user":"0x..."}} на каждый канал
                    foreach (var channel in UserChannels)
                    {
                        // Only the clearinghouseState subscription carries the extra dex field;
                        // the other channels send just type and user.
                        var dexField = channel == "clearinghouseState" ? ",\"dex\":\"\"" : string.Empty;
                        // Doubled braces are literal braces in the interpolated string. For
                        // "userFills" this yields
                        // {"method":"subscribe","subscription":{"type":"userFills","user":"0xabc…"}}.
                        var subscribe = $"{{\"method\":\"subscribe\",\"subscription\":{{\"type\":\"{channel}\",\"user\":\"{user}\"{dexField}}}}}";
                        // These sends happen before the socket is published to _socket, so the
                        // ping loop cannot write to it at the same time.
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(subscribe)),
                            WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // A failed connect or subscribe discards the new socket and releases the claim
                    // without scheduling a retry here. The receive loop sees no open socket, polls
                    // for 200 ms, then calls TryReconnect, which waits 3 s before trying.
                    socket.Dispose();
                    _logger.LogError(ex, Tag + " Ошибка подключения");
                    lock (_sync) _connectTaskRunning = false;
                    return;
                }

                bool reconnect;
                lock (_sync)
                {
                    // Disposes any previous socket still held, then publishes the new one together
                    // with the user it is subscribed for.
                    _socket?.Dispose();
                    _socket = socket;
                    _subscribedUser = user;
                    _connectTaskRunning = false;
                    // The first success reports Connected; every later success reports
                    // Reconnected, then Connected.
                    reconnect = _wasConnected;
                    _wasConnected = true;
                    _reconnectAttempt = 0;
                }

                _logger.LogInformation(Tag + " Подключено, подписки по {User}: {Channels}", Mask(user),
                    string.Join(", ", UserChannels));
                _statusNotifier.Notify(new ConnectionStatusInfo(
                    reconnect ? ConnectionState.Reconnected : ConnectionState.Connected,
                    _serviceName));
                if (reconnect)
                    _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, _serviceName));

                // Only the first successful connect actually starts the loop; the loop then keeps
                // using whichever socket is current.
                StartPingLoop();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, Tag + " Необработанная ошибка при подключении");
                // Catches failures outside the inner block, such as the credential lookup, and
                // releases the claim so later attempts can start.
                lock (_sync) _connectTaskRunning = false;
            }
        }

        private void StartReceiveLoop()
        {
            lock (_sync)
            {
                if (_receivingStarted) return;
                _receivingStarted = true;
            }

            // One loop serves every connection, because it re-reads _socket on each pass.
            _ = Task.Run(ReceiveLoop, _cts.Token);
        }

        private void StartPingLoop()
        {
            lock (_sync)
            {
                if (_pingStarted) return;
                _pingStarted = true;
            }

            _ = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(PingInterval, _cts.Token).ConfigureAwait(false);

                        ClientWebSocket? socket;
                        // Reading the current socket on each tick lets pings follow reconnects;
                        // ticks with no open socket are skipped.
                        lock (_sync) socket = _socket;
                        if (socket?.State != WebSocketState.Open)
                            continue;

                        await _sendLock.WaitAsync(_cts.Token).ConfigureAwait(false);
                        try
                        {
                            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"method\":\"ping\"}")),
                                WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
                        }
                        finally
                        {
                            _sendLock.Release();
                        }
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Failed pings are only logged at debug level; disconnects are detected by
                        // the receive loop.
                        _logger.LogDebug(ex, Tag + " Ping не отправлен");
                    }
                }
            }, _cts.Token);
        }

        private async Task ReceiveLoop()
        {
            // A reused 64 KB chunk buffer; longer messages are assembled frame by frame in the
            // MemoryStream below.
            var buffer = new byte[1024 * 64];

            while (!_disposed && !_cts.IsCancellationRequested)
            {
                try
                {
                    ClientWebSocket? socket;
                    bool waitingForCredentials;
                    lock (_sync)
                    {
                        socket = _socket;
                        waitingForCredentials = _waitingForCredentials;
                    }

                    // With no open socket, the loop waits (up to 60 s on the signal when
                    // credentials are missing, otherwise 200 ms), then requests a delayed
                    // reconnect. TryReconnect does nothing if a connect is already running.
                    if (socket?.State != WebSocketState.Open)
                    {
                        // Нет учётных данных → ждём их, а не спамим попытками подключения каждые 3 с.
                        if (waitingForCredentials)
                            WaitHandle.WaitAny(new[] { _connectSignal.WaitHandle, _cts.Token.WaitHandle },
                                NoCredentialsRetryInterval);
                        else
                            await Task.Delay(200, _cts.Token).ConfigureAwait(false);
                        // Called on every idle pass; its own claim check turns repeated calls into
                        // at most one attempt at a time.
                        TryReconnect(immediate: false);
                        continue;
                    }

                    // A fresh stream per message; frames are appended until EndOfMessage.
                    using var stream = new MemoryStream();
                    var closed = false;
                    WebSocketReceiveResult result;

                    do
                    {
                        // The timeout restarts for every ReceiveAsync call, not once per message.
                        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        timeoutCts.CancelAfter(ReceiveTimeout);

                        try
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeoutCts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
                        {
                            // A cancellation while _cts is still live can only come from the
                            // timeout. It is rethrown as a WebSocketException, so the generic
                            // catch below disconnects and reconnects.
                            throw new WebSocketException("Receive timeout");
                        }

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            _logger.LogWarning(Tag + " Соединение закрыто сервером: {Status} {Description}",
                                result.CloseStatus, result.CloseStatusDescription);
                            closed = true;
                            // A close frame ends assembly; data already collected for this message
                            // is dropped.
                            break;
                        }

                        stream.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (closed)
                    {
                        OnDisconnected(socket);
                        TryReconnect(immediate: false);
                        continue;
                    }

                    // Non-text messages are skipped without being parsed.
                    if (result.MessageType != WebSocketMessageType.Text)
                        continue;

                    // GetBuffer avoids a copy; only the first Length bytes are valid, because the
                    // backing array can be larger.
                    ProcessMessage(Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length));
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // After Dispose, errors from the torn-down socket end the loop instead of
                    // starting reconnects.
                    if (_disposed || _cts.IsCancellationRequested) break;

                    _logger.LogWarning(ex, Tag + " Ошибка в receive loop, переподключение…");
                    ClientWebSocket? closing;
                    // The currently published socket is torn down, and a delayed reconnect
                    // follows.
                    lock (_sync) closing = _socket;
                    OnDisconnected(closing);
                    TryReconnect(immediate: false);
                }
            }
        }

        private void OnDisconnected(ClientWebSocket? socket)
        {
            int attempt;
            lock (_sync)
            {
                // Если соединение составлено заново (ForceReconnect), не затираем новое соединение.
                if (socket != null && ReferenceEquals(_socket, socket))
                {
                    _socket = null;
                    _subscribedUser = null;
                }

                // The counter grows with each disconnect and is reset by a successful connect, so
                // the first Reconnecting after a good connection reports attempt 1.
                attempt = ++_reconnectAttempt;
            }

            // Disposed even when it is no longer the published socket.
            socket?.Dispose();

            // Each disconnect sends two notifications: Disconnected, then Reconnecting with the
            // attempt number.
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Disconnected, _serviceName));
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Reconnecting, _serviceName, attempt));
        }

        private void TryReconnect(bool immediate)
        {
            bool shouldStart;
            lock (_sync)
            {
                // Same claim pattern as EnsureConnected, plus a cancellation check.
                shouldStart = !_connectTaskRunning && !_disposed && !_cts.IsCancellationRequested &&
                              (_socket == null || _socket.State != WebSocketState.Open);
                if (shouldStart)
                    _connectTaskRunning = true;
            }

            if (!shouldStart) return;

            _ = Task.Run(async () =>
            {
                // Non-immediate path, for example: server close → OnDisconnected → TryReconnect →
                // 3 s delay → ConnectAsync.
                if (!immediate)
                    await Task.Delay(TimeSpan.FromSeconds(ReconnectDelaySeconds), _cts.Token).ConfigureAwait(false);
                await ConnectAsync().ConfigureAwait(false);
            });
        }

        private void ProcessMessage(string json)
        {
            try
            {
                string? channel;
                string? data = null;

                // Channel and raw data text are extracted inside the using block, because
                // JsonElement values cannot be read after the document is disposed.
                using (var doc = JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return;

                    channel = HyperliquidJson.ReadString(root, "channel");

                    if (root.TryGetProperty("data", out var dataElement))
                        data = dataElement.GetRawText();
                }

                switch (channel)
                {
                    // Messages without a channel, pongs, subscription acknowledgements and errors
                    // are handled here and never reach callbacks.
                    case null:
                        return;
                    case "pong":
                        // Ответ на наш {"method":"ping"}.
                        return;
                    case "subscriptionResponse":
                        _logger.LogDebug(Tag + " Подписка подтверждена: {Data}", data);
                        return;
                    case "error":
                        _logger.LogWarning(Tag + " Ошибка от биржи: {Data}", data);
                        return;
                }

                // No data property means there is nothing to deliver.
                if (data == null) return;

                List<Action<string>>? callbacks;
                lock (_sync)
                {
                    _subscriptions.TryGetValue(channel, out callbacks);
                    // The snapshot is taken under the lock, so callbacks run outside it and may
                    // subscribe or unsubscribe safely from within.
                    callbacks = callbacks?.ToList();
                }

                if (callbacks == null) return;

                foreach (var callback in callbacks)
                {
                    try
                    {
                        // Each callback receives the raw JSON text of "data"; for
                        // {"channel":"userFills","data":{...}} it gets "{...}". A callback that
                        // throws is logged and the rest still run.
                        callback(data);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, Tag + " Ошибка в callback для {Channel}", channel);
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures are logged with at most 300 characters of the message.
                _logger.LogError(ex, Tag + " Ошибка обработки сообщения: {Preview}",
                    json.Length > 300 ? json[..300] + "…" : json);
            }
        }

        /// <summary>
        /// A 42-character address keeps its first 6 and last 4 characters around "…"; strings of 10
        /// characters or fewer are returned unchanged.
        /// </summary>
        private static string Mask(string address) =>
            address.Length <= 10 ? address : address[..6] + "…" + address[^4..];

        public void Dispose()
        {
            // Dispose order: set the flag, detach the handler, cancel so the loops stop, then
            // close the socket and clear the callbacks.
            if (_disposed) return;
            _disposed = true;

            _credentialStorage.CredentialsChanged -= OnCredentialsChanged;

            _cts.Cancel();

            ClientWebSocket? socket;
            lock (_sync)
            {
                socket = _socket;
                _socket = null;
                // Messages still in flight afterwards find no callback.
                _subscriptions.Clear();
            }

            socket?.Dispose();
            // Disposed after cancellation, so waits on it have already been released.
            _connectSignal.Dispose();
            _cts.Dispose();

            _logger.LogInformation(Tag + " Disposed");
        }

        private sealed class SubscriptionToken(
            HyperliquidPrivateWebSocketClient owner,
            string channel,
            Action<string> callback) : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                // The token's own flag ensures repeated Dispose calls remove this registration
                // only once.
                owner.Unsubscribe(channel, callback);
            }
        }
    }
}
