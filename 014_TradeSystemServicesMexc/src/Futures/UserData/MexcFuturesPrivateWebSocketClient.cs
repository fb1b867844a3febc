/*
 * Keeps one authenticated private WebSocket session open and hands each incoming text message to
 * the callbacks registered for its channel. Subscribe records a handler under the shared lock,
 * then starts a background connect and, once per instance, a receive loop. ConnectAsync loads
 * credentials, opens a socket, starts the ping timer and sends a signed login, then waits for the
 * reply that Dispatch delivers through pendingLogin. The receive loop joins fragmented frames into
 * UTF-8 strings for Dispatch; on close frames, timeouts or errors it clears authentication and
 * goes through ScheduleReconnect. The connecting flag, guarded by gate, lets
 * EnsureConnectionStarted, ScheduleReconnect and ForceReconnect start ConnectAsync only when no
 * attempt is already running.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Mexc.Futures.UserData;

/// <summary>
/// Cliente WebSocket privado de MEXC futures: login firmado con
/// HMAC(accessKey + epochMillis), ping periódico según la configuración,
/// reconexión tras 3 s y mensajes despachados por canal. Las credenciales
/// (AccessKey y SecretKey) se leen del <see cref="ICredentialStorage"/>.
/// </summary>
public sealed class MexcFuturesPrivateWebSocketClient : IDisposable
{
    private const int reconnectDelaySeconds = 3;
    /// <summary>
    /// How long LoginAsync waits for the login reply before treating the login as failed; the value
    /// also appears in the timeout warning.
    /// </summary>
    private const int commandTimeoutSeconds = 10;

    private readonly ICredentialStorage credentialStorage;
    private readonly string wsUrl;
    private readonly IConnectionStatusNotifier statusNotifier;
    private readonly IServerTimeSynchronizer timeSynchronizer;
    private readonly MexcExchangeConfiguration exchangeConfiguration;
    private readonly ILogger<MexcFuturesPrivateWebSocketClient> logger;
    /// <summary>
    /// Cancelled only by Dispose. Connects, reads, sends and the login wait are all tied to this
    /// token, so cancelling it ends the receive loop and any pending wait.
    /// </summary>
    private readonly CancellationTokenSource exitCts = new();
    /// <summary>
    /// Guards the subscriber map, swaps of webSocket, and the authenticated, connecting and
    /// receiveLoopStarted flags.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by the channel string read from incoming messages. Dispatch copies a list under the
    /// lock before calling its handlers.
    /// </summary>
    private readonly Dictionary<string, List<Action<string>>> subscribers = new();
    private ClientWebSocket? webSocket;
    private Timer? pingTimer;
    private bool authenticated;
    private bool connecting;
    private bool receiveLoopStarted;
    private bool disposed;
    /// <summary>
    /// Non-null only while LoginAsync is awaiting a reply. Dispatch completes it when a
    /// login-channel message arrives; a reply that comes when it is null is logged and dropped.
    /// </summary>
    private TaskCompletionSource<bool>? pendingLogin;

    /// <summary>
    /// True only between a confirmed login and the next drop, scheduled reconnect or
    /// ForceReconnect.
    /// </summary>
    public bool IsAuthenticated => authenticated;

    public MexcFuturesPrivateWebSocketClient(
        ICredentialStorage credentialStorage,
        string wsUrl,
        IConnectionStatusNotifier statusNotifier,
        IServerTimeSynchronizer timeSynchronizer,
        MexcExchangeConfiguration configuration,
        ILogger<MexcFuturesPrivateWebSocketClient> logger)
    {
        this.credentialStorage = credentialStorage;
        this.wsUrl = wsUrl;
        this.statusNotifier = statusNotifier;
        this.timeSynchronizer = timeSynchronizer;
        exchangeConfiguration = configuration;
        this.logger = logger;
        // Only the endpoint is logged here; no connection is opened until the first Subscribe.
        logger.LogInformation(StringTable.GetString252(), this.wsUrl);
    }

    public IDisposable Subscribe(string topic, Action<string> onMessage)
    {
        lock (gate)
        {
            // The first handler for a topic creates its list. Whether the handler was first is
            // logged along with the new count.
            bool isFirstSubscriber = !subscribers.ContainsKey(key: topic);
            if (isFirstSubscriber)
            {
                subscribers[key: topic] =
                [
                ];
            }

            // Duplicates are allowed: the same delegate added twice is called twice per message
            // and needs two unsubscribes to be removed.
            subscribers[key: topic]
            .Add(item: onMessage);
            logger.LogInformation(StringTable.GetString253(), topic, isFirstSubscriber, subscribers[key: topic]
                .Count);
        }

        // Every Subscribe tries both calls. Each does nothing while a connection is open or being
        // made, or once the loop is already running.
        EnsureConnectionStarted();
        EnsureReceiveLoop();
        return new SubscriptionHandle(owner: this, topic: topic, handler: onMessage);
    }

    /// <summary>
    /// Retira <paramref name="handler"/> de los suscriptores de
    /// <paramref name="topic"/>; si el topic se queda sin suscriptores se
    /// elimina su entrada. No cierra el WebSocket ni detiene el receive loop.
    /// </summary>
    internal void Unsubscribe(string topic, Action<string> handler)
    {
        lock (gate)
        {
            if (!subscribers.TryGetValue(key: topic, out List<Action<string>>? handlers))
            {
                return;
            }

            // List.Remove drops only the first matching delegate. A handler that is not in the
            // list leaves it unchanged.
            handlers
            .Remove(item: handler);
            logger.LogInformation(StringTable.GetString254(), topic, handlers.Count);
            if (handlers.Count == 0)
            {
                subscribers.Remove(key: topic);
            }
        }
    }

    private void EnsureConnectionStarted()
    {
        bool shouldStart;
        lock (gate)
        {
            // Setting connecting in the same lock as the check means two callers racing here start
            // only one ConnectAsync.
            shouldStart = !connecting && (webSocket == null || webSocket.State != WebSocketState.Open);
            if (shouldStart)
            {
                connecting = true;
            }
        }

        if (shouldStart)
        {
            // Fire and forget. ConnectAsync catches its own exceptions and resets connecting on
            // every early exit.
            _ = Task.Run(function: ConnectAsync);
        }
    }

    private async Task ConnectAsync()
    {
        try
        {
            string key;
            string secret;
            try
            {
                // Missing or invalid credentials end the attempt with a warning. No retry happens
                // until another caller asks for a connection.
                TradeSystem.Core.Credentials.ExchangeCredentials? credentials = await credentialStorage
                .Get(StringTable.GetString1())
                .ConfigureAwait(continueOnCapturedContext: false);
                if (credentials == null || !credentials.IsValid)
                {
                    logger.LogWarning(StringTable.GetString499());
                    lock (gate)
                    {
                        connecting = false;
                    }

                    return;
                }

                key = credentials.ApiKey;
                secret = credentials.SecretKey;
            }
            catch (Exception error)
            {
                logger.LogError(exception: error, message: StringTable.GetString500());
                lock (gate)
                {
                    connecting = false;
                }

                return;
            }

            logger.LogInformation(StringTable.GetString501(), wsUrl);
            // A fresh socket is made for each attempt. The previous one stays published in
            // webSocket until this one has opened.
            ClientWebSocket socket = new();
            try
            {
                await socket
                .ConnectAsync(uri: new Uri(uriString: wsUrl), cancellationToken: exitCts.Token)
                .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception error)
            {
                // A socket that failed to connect was never published, so it is disposed here.
                socket.Dispose();
                logger.LogError(exception: error, message: StringTable.GetString502(), args: wsUrl);
                lock (gate)
                {
                    connecting = false;
                }

                return;
            }

            lock (gate)
            {
                // The old socket is replaced under the lock, so the receive loop and Send pick up
                // the new one on their next read. Authentication stays false until the server
                // confirms the login.
                webSocket?.Dispose();
                webSocket = socket;
                authenticated = false;
                connecting = false;
            }

            // Connected is reported as soon as the transport opens, before the login result is
            // known.
            statusNotifier.Notify(info: new ConnectionStatusInfo(state: ConnectionState.Connected, description: StringTable.GetString503()));

            // Pinging starts before login, so the session is kept alive while the login reply is
            // awaited.
            StartPing();

            bool loginOk = await LoginAsync(key: key, secret: secret)
            .ConfigureAwait(continueOnCapturedContext: false);
            if (!loginOk)
            {
                logger.LogError(StringTable.GetString504());
                // Aborting makes the socket non-Open. The receive loop then sees a failed or
                // closed socket and goes through ScheduleReconnect, which is how a rejected login
                // gets retried.
                socket.Abort();
                return;
            }

            lock (gate)
            {
                authenticated = true;
            }

            // One fixed message is sent, only after the login is confirmed.
            Send(json: StringTable.GetString505());
            logger.LogInformation(StringTable.GetString506());
        }
        catch (Exception exception)
        {
            // Any unexpected failure resets connecting, so later reconnect requests are not
            // blocked forever.
            logger.LogError(exception: exception, message: StringTable.GetString507());
            lock (gate)
            {
                connecting = false;
            }
        }
    }

    private async Task<bool> LoginAsync(string key, string secret)
    {
        // The timestamp comes from the server-time synchronizer, so the signature uses
        // server-aligned time rather than the local clock.
        long timestamp = timeSynchronizer.GetTimestamp();

        // The signed text is the key followed by the decimal timestamp. For example, key "abc"
        // with timestamp 123456 signs "abc123456".
        string signature = HmacSignatureHelper.CreateHmacSha256(message: key + timestamp, secret: secret);
        var json = $"{StringTable.GetString492()}{key}{StringTable.GetString493()}{StringTable.GetString494()}{timestamp}{StringTable.GetString495()}{signature}{StringTable.GetString146()}";
        // Only the first 8 characters of the key are logged, followed by a fixed suffix. A key of
        // 8 characters or fewer is replaced by a fixed placeholder.
        logger.LogInformation(StringTable.GetString496(), timestamp, key.Length > 8 ? key[..8] + StringTable.GetString382() : StringTable.GetString497());
        Send(json: json);

        using CancellationTokenSource loginCts = CancellationTokenSource.CreateLinkedTokenSource(token: exitCts.Token);
        // The timeout is linked to exitCts, so either a timeout or Dispose ends the wait in the
        // OperationCanceledException handler, which returns false.
        loginCts.CancelAfter(delay: TimeSpan.FromSeconds(value: commandTimeoutSeconds));
        var tcs = new TaskCompletionSource<bool>();
        pendingLogin = tcs;

        try
        {
            return await tcs.Task
            .WaitAsync(cancellationToken: loginCts.Token)
            .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning(StringTable.GetString498(), commandTimeoutSeconds);
            return false;
        }
        finally
        {
            // Cleared in finally, so a reply that arrives after a timeout finds nothing to
            // complete.
            pendingLogin = null;
        }
    }

    private void EnsureReceiveLoop()
    {
        lock (gate)
        {
            if (receiveLoopStarted)
            {
                return;
            }

            // This flag is never cleared, so the loop starts at most once per instance. It
            // survives reconnections by reading webSocket again on each pass.
            receiveLoopStarted = true;
        }

        _ = Task.Run(action: ReceiveLoop, cancellationToken: exitCts.Token);
    }

    private void ReceiveLoop()
    {
        logger.LogInformation(StringTable.GetString255());
        // One 64 KiB buffer is reused for every read. Messages longer than one read are gathered
        // in the MemoryStream.
        var buffer = new byte[65536];
        while (!disposed && !exitCts.IsCancellationRequested)
        {
            try
            {
                ClientWebSocket? socket;
                lock (gate)
                {
                    socket = webSocket;
                }

                // With no open socket, the loop waits 200 ms and asks for a reconnect. When
                // ScheduleReconnect does start one, it blocks this thread for a further 3 s.
                if (socket is not { State: WebSocketState.Open })
                {
                    Thread.Sleep(millisecondsTimeout: 200);
                    ScheduleReconnect();
                    continue;
                }

                using var ms = new MemoryStream();
                WebSocketReceiveResult? result;
                bool closed = false;
                do
                {
                    try
                    {
                        using var receiveCtsInner = CancellationTokenSource.CreateLinkedTokenSource(token: exitCts.Token);
                        // Each read has its own 35-second limit, so a silent connection turns into
                        // a timeout instead of blocking forever.
                        receiveCtsInner.CancelAfter(delay: TimeSpan.FromSeconds(value: 35));
                        var innerToken = receiveCtsInner.Token;
                        result = socket.ReceiveAsync(buffer: new ArraySegment<byte>(array: buffer), cancellationToken: innerToken)
                        .GetAwaiter()
                        .GetResult();
                    }
                    catch (OperationCanceledException) when (exitCts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        logger.LogWarning(StringTable.GetString256());
                        throw new WebSocketException(StringTable.GetString175());
                    }

                    // On a close frame, any partial data is discarded and a reconnect is
                    // requested. The closed flag skips dispatch for this pass.
                    if (result == null || result.MessageType == WebSocketMessageType.Close)
                    {
                        logger.LogWarning(StringTable.GetString257());
                        ScheduleReconnect();
                        closed = true;
                        break;
                    }

                    // Only result.Count bytes are valid on each read, so only those are appended.
                    ms.Write(buffer: buffer, offset: 0, count: result.Count);
                }
                while (!result.EndOfMessage);

                if (closed)
                {
                    continue;
                }

                // Text is decoded once the whole message is assembled, so a multi-byte UTF-8
                // character split across frames still decodes correctly.
                string message = Encoding.UTF8.GetString(bytes: ms.ToArray());
                Dispatch(json: message);
            }
            catch (OperationCanceledException) when (exitCts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // Errors that happen during disposal are ignored. Otherwise authentication is
                // cleared and there is a 3 s pause before asking for a reconnect.
                if (!disposed && !exitCts.IsCancellationRequested)
                {
                    logger.LogWarning(exception: exception, message: StringTable.GetString258());
                    lock (gate)
                    {
                        authenticated = false;
                    }

                    Thread.Sleep(timeout: TimeSpan.FromSeconds(value: 3));
                    ScheduleReconnect();
                }
            }
        }
    }

    private void Dispatch(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json: json);
            JsonElement root = doc.RootElement;
            // Messages without the channel property are dropped without any log entry.
            if (root.TryGetProperty(propertyName: StringTable.GetString147(), value: out JsonElement channelElement))
            {
                string? channel = channelElement.GetString();
                if (channel == StringTable.GetString259())
                {
                    // The login reply counts as successful only when its code equals a fixed
                    // value. The result goes to pendingLogin if a login is waiting.
                    string? code = root.TryGetProperty(propertyName: StringTable.GetString154(), value: out JsonElement codeElement) ? codeElement.GetString() : null;
                    bool ok = code == StringTable.GetString260();
                    if (ok)
                    {
                        logger.LogInformation(StringTable.GetString261());
                    }
                    else
                    {
                        logger.LogError(StringTable.GetString262(), code);
                    }

                    pendingLogin?.TrySetResult(ok);
                    return;
                }

                // Messages on one fixed channel, or whose raw text contains a fixed substring
                // anywhere, are only logged at debug level and never reach subscribers.
                if (channel == StringTable.GetString148() || json.Contains(value: StringTable.GetString158()))
                {
                    logger.LogDebug(StringTable.GetString263());
                    return;
                }

                // Messages on another fixed channel are only logged.
                if (channel == StringTable.GetString264())
                {
                    logger.LogInformation(StringTable.GetString265());
                    return;
                }

                if (!string.IsNullOrEmpty(value: channel))
                {
                    List<Action<string>>? handlers;
                    lock (gate)
                    {
                        // Copying the list under the lock lets handlers run outside it, and lets
                        // them subscribe or unsubscribe without changing the list being looped
                        // over.
                        handlers = subscribers.TryGetValue(key: channel, out List<Action<string>>? current) ? new List<Action<string>>(collection: current) : null;
                    }

                    if (handlers != null)
                    {
                        foreach (Action<string> handler in handlers)
                        {
                            // Each handler is isolated, so one that throws does not stop the
                            // handlers after it.
                            try
                            {
                                // Handlers get the whole raw JSON text, not an extracted part of
                                // it.
                                handler(obj: json);
                            }
                            catch (Exception exception)
                            {
                                logger.LogError(exception: exception, message: StringTable.GetString266(), args: channel);
                            }
                        }
                    }
                    else
                    {
                        logger.LogDebug(StringTable.GetString267(), args: channel);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Malformed JSON is logged and the message is dropped. The receive loop keeps running.
            logger.LogError(exception: exception, message: StringTable.GetString268());
        }
    }

    private void ScheduleReconnect()
    {
        bool shouldReconnect;
        lock (gate)
        {
            // Uses the same rule as EnsureConnectionStarted plus disposal checks. Setting
            // connecting inside the lock stops concurrent callers from both scheduling a
            // reconnect.
            shouldReconnect = !connecting && !disposed && !exitCts.IsCancellationRequested && (webSocket == null || webSocket.State != WebSocketState.Open);
            if (shouldReconnect)
            {
                connecting = true;
                authenticated = false;
            }
        }

        if (shouldReconnect)
        {
            // The 3-second delay blocks the calling thread, usually the receive loop, before
            // ConnectAsync is queued.
            Thread.Sleep(timeout: TimeSpan.FromSeconds(value: 3));
            _ = Task.Run(function: ConnectAsync);
        }
    }

    public void ForceReconnect()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // A request made while an attempt is running is logged and ignored.
            if (connecting)
            {
                logger.LogInformation(StringTable.GetString269());
                return;
            }

            logger.LogInformation(StringTable.GetString270());
            authenticated = false;
            connecting = true;
        }

        try
        {
            // The abort runs outside the lock. The socket stays in webSocket until ConnectAsync
            // replaces it. The loop's pending read fails, and its ScheduleReconnect call returns
            // at once because connecting is already true.
            webSocket?.Abort();
        }
        catch
        {
            // Abort sobre un socket ya cerrado no es error operativo.
        }

        _ = Task.Run(function: ConnectAsync);
    }

    private void StartPing()
    {
        // The previous timer is disposed so that reconnections do not stack ping timers. The first
        // ping fires after one full interval.
        pingTimer?.Dispose();
        pingTimer = new Timer(
            callback: SendPing,
            state: null,
            dueTime: exchangeConfiguration.FuturesPingInterval,
            period: exchangeConfiguration.FuturesPingInterval);
    }

    private void Send(string json)
    {
        ClientWebSocket? socket;
        lock (gate)
        {
            socket = webSocket;
        }

        // Messages are dropped silently when there is no open socket, including during a
        // reconnect.
        if (socket is not { State: WebSocketState.Open })
        {
            return;
        }

        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s: json);
            // The send blocks the caller until it completes. Callers include the ping timer
            // callback, ConnectAsync and LoginAsync.
            socket.SendAsync(buffer: new ArraySegment<byte>(array: bytes), messageType: WebSocketMessageType.Text, endOfMessage: true, cancellationToken: exitCts.Token)
            .GetAwaiter()
            .GetResult();
        }
        catch (Exception exception)
        {
            // Failures are logged, not rethrown, so callers cannot tell whether the message was
            // sent.
            logger.LogWarning(exception: exception, message: StringTable.GetString271());
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed)
        {
            return;
        }

        disposed = true;
        pingTimer?.Dispose();
        // The timer is stopped first so no more pings go out. Cancelling before disposing the
        // source lets the receive loop and any login wait see the cancellation.
        exitCts.Cancel();
        exitCts.Dispose();
        lock (gate)
        {
            // Disposed and cleared under the lock. With disposed set, the receive loop ends and
            // ScheduleReconnect refuses to run.
            webSocket?.Dispose();
            webSocket = null;
        }

        logger.LogInformation(StringTable.GetString272());
    }

    private void SendPing(object? state)
    {
        // Timer callback; the state argument is not used.
        Send(json: StringTable.GetString157());
    }

    /// <summary>
    /// Disposable devuelto por <see cref="Subscribe"/>: al liberarse retira
    /// el suscriptor exacto vía <see cref="Unsubscribe"/>.
    /// </summary>
    private sealed class SubscriptionHandle : IDisposable
    {
        private readonly MexcFuturesPrivateWebSocketClient owner;
        private readonly string topic;
        private readonly Action<string> handler;
        /// <summary>
        /// Set on the first Dispose, so disposing the handle twice never removes a second
        /// registration of the same delegate.
        /// </summary>
        private bool released;

        public SubscriptionHandle(MexcFuturesPrivateWebSocketClient owner, string topic, Action<string> handler)
        {
            this.owner = owner;
            this.topic = topic;
            this.handler = handler;
        }

        public void Dispose()
        {
            if (released)
            {
                return;
            }

            released = true;
            // Removes only this handle's delegate from its topic; the connection stays open.
            owner.Unsubscribe(topic, handler);
        }
    }
}
