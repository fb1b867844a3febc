/*
 * Keeps one logged-in WebSocket connection to the Bitget private endpoint and passes each incoming
 * data message to the callbacks registered under its stream key "channel:instType:instId".
 * Subscribe records a handler and starts two background workers. The connect routine loads
 * credentials, opens the socket, starts a 30-second ping timer, logs in, and then sends a
 * subscribe request for every registered stream. The receive loop joins frames into whole
 * messages, drops "pong" and sends everything else through HandleMessage, which also completes the
 * pending login. The socket, the subscription table and the state flags are shared under _lockObj.
 * When the link drops or falls silent, the receive loop goes through HandleReconnect, which reruns
 * the connect routine, and that routine resubscribes after login.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Bitget.Common;

/// <summary>
/// Bitget プライベート WebSocket クライアント（ワンウェイモード用）
/// フレームベースの ping/pong プロトコル:
///   クライアント → "ping"
///   サーバー → "pong"
/// ログイン引数: { timestamp (秒), sign, apiKey, passphrase }
/// </summary>
public sealed class BitgetPrivateWebSocketClient : IDisposable
{
    // ----------------------------------------------------------------
    // フィールド
    // ----------------------------------------------------------------

    private readonly ICredentialStorage _credentialStorage;
    private readonly string _wsUrl;
    private readonly IConnectionStatusNotifier _statusNotifier;
    /// <summary>
    /// OffsetMs is subtracted from the local clock when the login timestamp is built.
    /// </summary>
    private readonly IServerTimeSynchronizer _timeSynchronizer;
    private readonly ILogger<BitgetPrivateWebSocketClient> _logger;

    /// <summary>
    /// Only Dispose cancels this. It is linked into the receive timeout and the login wait and
    /// passed to sends, so disposal stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _subscriptions, _socket and the flags. Message callbacks are always invoked outside
    /// it.
    /// </summary>
    private readonly object _lockObj = new();
    // Serializes sends, so the ping timer and a subscribe never send on the socket at once.
    private readonly object _sendLock = new();
    /// <summary>
    /// A key that is present means the server should be subscribed to that stream. The key is
    /// removed when its handler list becomes empty.
    /// </summary>
    private readonly Dictionary<string, List<Action<string>>> _subscriptions = new();

    /// <summary>
    /// Each successful connect replaces this socket. Readers copy the reference under the lock and
    /// then use the copy outside it.
    /// </summary>
    private ClientWebSocket? _socket;
    private System.Threading.Timer? _pingTimer;

    /// <summary>
    /// Set to true only after the login ack, in the same locked step that snapshots the streams to
    /// resubscribe.
    /// </summary>
    private bool _isAuthenticated;
    /// <summary>
    /// Set under the lock by whichever path launches ConnectLoopAsync, and cleared by that routine
    /// once a socket is installed or the attempt gives up. This stops a second attempt from being
    /// launched while one is pending.
    /// </summary>
    private bool _isConnectLoopRunning;
    private bool _isReceiveLoopRunning;
    private bool _isDisposed;
    /// <summary>
    /// Set while PerformLoginAsync waits. HandleMessage completes it from the receive thread.
    /// </summary>
    private TaskCompletionSource<bool>? _loginTcs;

    private const int PingIntervalSeconds = 30;
    private const int ReconnectDelaySeconds = 3;
    private const int LoginTimeoutSeconds = 10;
    /// <summary>
    /// With a ping every 30 seconds, a healthy link gets a reply within each 60-second window, so a
    /// silent minute counts as a dead connection.
    /// </summary>
    private const int ReceiveTimeoutSeconds = 60;

    public bool IsAuthenticated => _isAuthenticated;

    // ----------------------------------------------------------------
    // コンストラクタ
    // ----------------------------------------------------------------

    public BitgetPrivateWebSocketClient(
        ICredentialStorage credentialStorage,
        string wsUrl,
        IConnectionStatusNotifier statusNotifier,
        IServerTimeSynchronizer timeSynchronizer,
        ILogger<BitgetPrivateWebSocketClient> logger)
    {
        // The constructor does no I/O. The connection starts only with the first Subscribe.
        _credentialStorage = credentialStorage;
        _wsUrl = wsUrl;
        _statusNotifier = statusNotifier;
        _timeSynchronizer = timeSynchronizer;
        _logger = logger;

        _logger.LogInformation("BitgetPrivateWebSocketClient を初期化しました: {WsUrl}", _wsUrl);
    }

    // ----------------------------------------------------------------
    // パブリック API
    // ----------------------------------------------------------------

    /// <summary>
    /// ストリームを購読する（例: "orders:SFUTURES:BTCUSDT"）。
    /// 購読解除は戻り値の Dispose を呼ぶ。
    /// </summary>
    public IDisposable Subscribe(string stream, Action<string> onMessage)
    {
        lock (_lockObj)
        {
            // Only the first handler for a stream triggers a server subscribe. For example, two
            // Subscribe calls for "orders:SFUTURES:BTCUSDT" send one request.
            bool isFirstSub = !_subscriptions.ContainsKey(stream);
            if (isFirstSub)
                _subscriptions[stream] = new List<Action<string>>();

            // Adding the same delegate twice keeps two entries, and each returned handle removes
            // one of them.
            _subscriptions[stream].Add(onMessage);

            _logger.LogInformation(
                "ストリーム購読を登録しました: {Stream}（初回: {IsFirst}, 購読数: {Count}）",
                stream, isFirstSub, _subscriptions[stream].Count);

            // 認証済みなら即時サブスクライブ
            if (_isAuthenticated && isFirstSub)
                SendSubscribeRequest(stream);
        }

        // Both calls run after the lock is released. Each does nothing if its worker is already
        // active; the connect loop also does nothing if the socket is already open.
        EnsureConnectionLoopRunning();
        StartReceiveLoop();

        // The handle captures the exact delegate, so disposing it removes that entry and leaves
        // other handlers on the same stream in place.
        return new SubscriptionHandle(this, stream, onMessage);
    }

    internal void Unsubscribe(string stream, Action<string> handler)
    {
        lock (_lockObj)
        {
            // Unsubscribing from an unknown stream is silently ignored.
            if (!_subscriptions.TryGetValue(stream, out var handlers)) return;
            handlers.Remove(handler);

            _logger.LogInformation(
                "ストリーム {Stream} のハンドラを削除しました（残り {Count} 件）",
                stream, handlers.Count);

            // An unsubscribe request goes out only when the last handler is removed and the client
            // is logged in. Otherwise the key is simply absent at the next resubscribe.
            if (handlers.Count == 0)
            {
                _subscriptions.Remove(stream);
                if (_isAuthenticated) SendUnsubscribeRequest(stream);
            }
        }
    }

    private void EnsureConnectionLoopRunning()
    {
        bool shouldStart;
        lock (_lockObj)
        {
            // The check and the flag update happen in one locked step, so two concurrent callers
            // cannot both launch a connect.
            shouldStart = !_isConnectLoopRunning &&
                          (_socket == null || _socket.State != WebSocketState.Open);
            if (shouldStart) _isConnectLoopRunning = true;
        }

        if (shouldStart)
            _ = Task.Run(ConnectLoopAsync);
    }

    // ----------------------------------------------------------------
    // 接続ループ
    // ----------------------------------------------------------------

    private async Task ConnectLoopAsync()
    {
        try
        {
            BitgetCredentials bitgetCreds;
            try
            {
                // Credentials are fetched again on every attempt, so updated keys take effect on
                // the next reconnect.
                var credentials = await _credentialStorage.Get("Bitget");
                // With missing or invalid credentials the flag is cleared and the routine ends.
                // The receive loop's reconnect path tries again later.
                if (credentials is not BitgetCredentials creds || !creds.IsValid)
                {
                    _logger.LogWarning("Bitget 認証情報が未設定です。WebSocket 接続をスキップします。");
                    lock (_lockObj) { _isConnectLoopRunning = false; }
                    return;
                }
                bitgetCreds = creds;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Bitget 認証情報の取得に失敗しました。");
                lock (_lockObj) { _isConnectLoopRunning = false; }
                return;
            }

            _logger.LogInformation("プライベート WebSocket 接続中: {Url}", _wsUrl);

            // A fresh ClientWebSocket is created per attempt, because a used instance cannot
            // connect again.
            var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(new Uri(_wsUrl), _cts.Token);
            }
            catch (Exception ex)
            {
                // This socket never became _socket, so it is disposed here.
                ws.Dispose();
                _logger.LogError(ex, "プライベート WebSocket 接続に失敗しました（再試行なし）: {Url}。Washで再接続を試みます。", _wsUrl);
                lock (_lockObj) { _isConnectLoopRunning = false; }
                return;
            }

            // The new socket is installed and the old one disposed together. The flag is cleared
            // before login, so a drop during login can trigger another reconnect.
            lock (_lockObj)
            {
                _socket?.Dispose();
                _socket = ws;
                _isAuthenticated = false;
                _isConnectLoopRunning = false;
            }

            _logger.LogInformation("プライベート WebSocket 接続完了");
            // Connected is reported as soon as the socket opens, before login succeeds.
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, serviceName: "Bitget Private"));

            // The timer is restarted for each connection and replaces any earlier one.
            StartPingTimer();

            // The login ack arrives through ReceiveLoop and HandleMessage, so login can complete
            // only while the receive loop is running.
            bool loginSuccess = await PerformLoginAsync(bitgetCreds);
            if (!loginSuccess)
            {
                _logger.LogError("ログインに失敗しました。WebSocket を再接続します。");
                // Aborting leaves the socket not Open. The receive loop then sees this and calls
                // HandleReconnect, which launches a fresh attempt.
                ws.Abort();
                return;
            }

            string[] streams;
            // Setting the flag and taking the key snapshot in one step means each stream is sent
            // exactly once. A Subscribe before this step is in the snapshot; a Subscribe after it
            // sees the flag and sends its own request.
            lock (_lockObj)
            {
                _isAuthenticated = true;
                streams = _subscriptions.Keys.ToArray();
            }

            foreach (var stream in streams)
                SendSubscribeRequest(stream);

            _logger.LogInformation("ログインとサブスクライブが完了しました（{Count} ストリーム）", streams.Length);
        }
        catch (Exception ex)
        {
            // Any other failure clears the flag so that a later HandleReconnect or Subscribe can
            // start a new attempt.
            _logger.LogError(ex, "プライベート WebSocket 接続処理でエラーが発生しました。Washで再接続を試みます。");
            lock (_lockObj) { _isConnectLoopRunning = false; }
        }
    }

    // ----------------------------------------------------------------
    // 受信ループ
    // ----------------------------------------------------------------

    private void StartReceiveLoop()
    {
        lock (_lockObj)
        {
            // The flag is never cleared, so one receive loop serves the whole lifetime of the
            // instance.
            if (_isReceiveLoopRunning) return;
            _isReceiveLoopRunning = true;
        }

        _ = Task.Run(ReceiveLoop, _cts.Token);
    }

    private void ReceiveLoop()
    {
        _logger.LogInformation("プライベート WebSocket 受信ループを開始しました");

        // The 64 KB buffer is reused for every frame. Larger messages are assembled across frames
        // in the MemoryStream.
        var buffer = new byte[65536];

        while (!_isDisposed && !_cts.IsCancellationRequested)
        {
            try
            {
                ClientWebSocket? socket;
                lock (_lockObj) { socket = _socket; }

                // With no usable socket the loop pauses briefly. If HandleReconnect launches a
                // connect, it also blocks this thread for ReconnectDelaySeconds.
                if (socket == null || socket.State != WebSocketState.Open)
                {
                    Thread.Sleep(200);
                    HandleReconnect();
                    continue;
                }

                using var ms = new MemoryStream();
                WebSocketReceiveResult? result = null;
                bool isClosed = false;

                do
                {
                    try
                    {
                        // The per-receive timeout is linked to _cts, so the two catches below can
                        // tell disposal (return) from silence (reconnect).
                        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        timeoutCts.CancelAfter(TimeSpan.FromSeconds(ReceiveTimeoutSeconds));
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeoutCts.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        // Cancellation caused by Dispose ends the loop.
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("データ受信がタイムアウトしました");
                        // A timeout is rethrown as a connection error, so the outer catch takes
                        // the reconnect path.
                        throw new WebSocketException("データ受信がタイムアウトしました。");
                    }

                    // After a Close frame the socket is no longer Open, so HandleReconnect
                    // schedules a new connect.
                    if (result == null || result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning("プライベート WebSocket がクローズされました。Washで再接続を試みます。");
                        HandleReconnect();
                        isClosed = true;
                        break;
                    }

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (isClosed) continue;

                // Decoding only after EndOfMessage keeps multi-byte UTF-8 characters that are
                // split across frames intact.
                var receivedMessage = Encoding.UTF8.GetString(ms.ToArray());
                // Ping replies are plain text, not JSON, so they are dropped before parsing.
                if (receivedMessage == "pong") continue;

                HandleMessage(receivedMessage);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // The client is marked logged out and the loop waits. HandleReconnect acts only if
                // the socket is no longer open.
                if (!_isDisposed && !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "プライベート WebSocket 受信ループでエラー。再接続します。");
                    lock (_lockObj) { _isAuthenticated = false; }
                    Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
                    HandleReconnect();
                }
            }
        }
    }

    // ----------------------------------------------------------------
    // 再接続（購読は接続ループに委任）
    // ----------------------------------------------------------------

    private void HandleReconnect()
    {
        bool shouldStart;
        lock (_lockObj)
        {
            // Reconnect is skipped while an attempt is pending, after disposal, or while the
            // socket is still open.
            shouldStart = !_isConnectLoopRunning &&
                          !_isDisposed &&
                          !_cts.IsCancellationRequested &&
                          (_socket == null || _socket.State != WebSocketState.Open);

            if (shouldStart)
            {
                _isConnectLoopRunning = true;
                _isAuthenticated = false;
            }
        }

        if (!shouldStart) return;

        // The sleep runs outside the lock and blocks the caller, which spaces reconnect attempts
        // at least ReconnectDelaySeconds apart.
        Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
        _ = Task.Run(ConnectLoopAsync);
    }

    // ----------------------------------------------------------------
    // ログインシーケンス
    // ----------------------------------------------------------------

    private async Task<bool> PerformLoginAsync(BitgetCredentials credentials)
    {
        // Bitget はミリ秒→秒形式（文字列）のタイムスタンプを要求する。
        var timestamp = ((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _timeSynchronizer.OffsetMs) / 1000).ToString();
        // The signature is HMAC-SHA256 in Base64 over timestamp+"GET"+"/user/verify". For example,
        // local ms 1000000002500 with OffsetMs 500 gives 1000000002000/1000, so the prehash is
        // "1000000002GET/user/verify". Integer division truncates.
        var sign = HmacSignatureHelper.CreateHmacSha256Base64(
            timestamp + "GET" + "/user/verify",
            credentials.SecretKey);

        // Serializing the anonymous object keeps the member names as written, giving "op", "args",
        // "apiKey" and so on.
        var loginMsg = JsonSerializer.Serialize(new
        {
            op = "login",
            args = new[]
            {
                new
                {
                    apiKey = credentials.ApiKey,
                    passphrase = credentials.Passphrase,
                    timestamp,
                    sign
                }
            }
        });

        _logger.LogInformation("ログインリクエストを送信します（timestamp={Ts}, mode={Mode}）",
            timestamp, "ワンウェイ");
        SendRaw(loginMsg);

        // The wait is capped at LoginTimeoutSeconds and also ends on disposal.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(TimeSpan.FromSeconds(LoginTimeoutSeconds));

        var loginTcs = new TaskCompletionSource<bool>();
        // Publishing the task lets HandleMessage, on the receive thread, complete it.
        _loginTcs = loginTcs;

        try
        {
            // WaitAsync throws OperationCanceledException on timeout or disposal, which becomes a
            // false result.
            return await loginTcs.Task.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("ログイン応答のタイムアウト（{Timeout}秒）", LoginTimeoutSeconds);
            return false;
        }
        finally
        {
            // Cleared so that an ack arriving late finds no pending login.
            _loginTcs = null;
        }
    }

    // ----------------------------------------------------------------
    // Ping/Pong
    // ----------------------------------------------------------------

    private void StartPingTimer()
    {
        // The previous timer is disposed, so reconnects do not stack ping timers.
        _pingTimer?.Dispose();
        // The first ping goes out after 30 seconds and then every 30 seconds, with callbacks on
        // the thread pool.
        _pingTimer = new System.Threading.Timer(
            SendPing,
            null,
            TimeSpan.FromSeconds(PingIntervalSeconds),
            TimeSpan.FromSeconds(PingIntervalSeconds));
    }

    private void SendPing(object? state)
    {
        // SendRaw does nothing when the socket is not open, so pings during a reconnect are
        // skipped.
        SendRaw("ping");
    }

    // ----------------------------------------------------------------
    // サブスクライブ / アンサブスクライブ
    // ----------------------------------------------------------------

    private void SendSubscribeRequest(string stream)
    {
        // A malformed stream string throws ArgumentException here.
        var (channel, instType, instId) = ParseStream(stream);
        // Streams whose instId is "default" name the instrument under "coin" instead of
        // "instId". HandleMessage reads either field back, so the dispatch key matches the stream
        // string.
        var mmField = instId == "default" ? "coin" : "instId";

        // Doubled braces are literal braces. For example, "orders:SFUTURES:BTCUSDT" yields
        // {"op":"subscribe","args":[{"channel":"orders","instType":"SFUTURES","instId":"BTCUSDT"}]}.
        var msg = $"{{\"op\":\"subscribe\",\"args\":[{{\"channel\":\"{channel}\",\"instType\":\"{instType}\",\"{mmField}\":\"{instId}\"}}]}}";
        SendRaw(msg);
    }

    private void SendUnsubscribeRequest(string stream)
    {
        var (channel, instType, instId) = ParseStream(stream);
        var mmField = instId == "default" ? "coin" : "instId";

        // The args mirror the subscribe request, so the server sees the same channel identity.
        var msg = $"{{\"op\":\"unsubscribe\",\"args\":[{{\"channel\":\"{channel}\",\"instType\":\"{instType}\",\"{mmField}\":\"{instId}\"}}]}}";
        SendRaw(msg);
    }

    private static (string Channel, string InstType, string InstId) ParseStream(string stream)
    {
        // Splitting into at most 3 parts keeps later colons in the last part: "a:b:c:d" gives
        // instId "c:d". Fewer than three parts throws.
        var parts = stream.Split(':', 3);
        if (parts.Length != 3)
            throw new ArgumentException($"ストリーム形式が不正です: {stream}（例: orders:SFUTURES:BTCUSDT）");
        return (parts[0], parts[1], parts[2]);
    }

    private void SendRaw(string message)
    {
        ClientWebSocket? socket;
        lock (_lockObj) { socket = _socket; }
        // Without an open socket the message is dropped and the caller is not told.
        if (socket == null || socket.State != WebSocketState.Open) return;

        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            lock (_sendLock)
            {
                // Sends block synchronously under _sendLock, so login, ping and subscribe messages
                // never overlap on the socket.
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token)
                    .GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            // A send failure is only logged. The receive loop detects a broken connection on its
            // own.
            _logger.LogWarning(ex, "WebSocket 送信に失敗しました");
        }
    }

    // ----------------------------------------------------------------
    // メッセージハンドリング（ディスパッチ）
    // ----------------------------------------------------------------

    private void HandleMessage(string message)
    {
        try
        {
            // Invalid JSON throws here and is logged by the outer catch.
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;

            // --- 制御メッセージ（event フィールドあり）---
            if (root.TryGetProperty("event", out var eventProp))
            {
                var eventType = eventProp.GetString();
                if (eventType == "login")
                {
                    // The code may come as a string or a number. GetStringProperty returns a
                    // number's raw text, so 0 compares equal to "0".
                    var code = GetStringProperty(root, "code");
                    var msg = GetStringProperty(root, "msg");

                    if (code == "0")
                    {
                        _logger.LogInformation("プライベート WebSocket ログイン正常（ワンウェイモード）");
                        // TrySetResult and the null check make a duplicate or late ack harmless.
                        _loginTcs?.TrySetResult(true);
                    }
                    else
                    {
                        _logger.LogError("ログインに失敗しました: code={Code}, msg={Msg}", code, msg);
                        _loginTcs?.TrySetResult(false);
                    }
                    return;
                }

                // Subscribe and unsubscribe acks are only logged, truncated to 300 characters.
                if (eventType == "subscribe" || eventType == "unsubscribe")
                {
                    _logger.LogInformation("サブスクライブ確認: {Event}", message.Length > 300 ? message.Substring(0, 300) + "..." : message);
                    return;
                }

                // Error events are logged but not linked to any stream or pending login.
                if (eventType == "error")
                {
                    _logger.LogError("WebSocket エラー応答: {Message}", message.Length > 500 ? message.Substring(0, 500) + "..." : message);
                    return;
                }
            }

            // --- データメッセージ（arg フィールドあり）---
            if (!root.TryGetProperty("arg", out var argProp))
                return;

            // The key is rebuilt from arg, with instId falling back to "coin" to match the
            // "default" subscribe form. For example, channel "orders", instType "SFUTURES", instId
            // "BTCUSDT" gives "orders:SFUTURES:BTCUSDT".
            string? channel = argProp.TryGetProperty("channel", out var ch) ? ch.GetString() : null;
            string? instType = argProp.TryGetProperty("instType", out var it) ? it.GetString() : null;
            string? instId = null;
            if (argProp.TryGetProperty("instId", out var ii))
                instId = ii.GetString();
            else if (argProp.TryGetProperty("coin", out var cn))
                instId = cn.GetString();

            // A message missing any of the three parts matches no key and is dropped.
            if (string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(instType) || string.IsNullOrEmpty(instId))
                return;

            var key = $"{channel}:{instType}:{instId}";

            // Handlers are copied under the lock, so callbacks run unlocked and can subscribe or
            // unsubscribe without changing the list being iterated.
            Action<string>[]? handlers = null;
            lock (_lockObj)
            {
                if (_subscriptions.TryGetValue(key, out var list))
                    handlers = list.ToArray();
            }
            if (handlers == null) return;

            foreach (var handler in handlers)
            {
                try
                {
                    // Each handler receives the full raw JSON text. One handler throwing does not
                    // stop the others.
                    handler(message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "ストリーム {Key} のハンドラ実行中に例外が発生しました", key);
                }
            }
        }
        catch (Exception ex)
        {
            // This catch keeps the receive loop running after a parse failure.
            _logger.LogError(ex, "メッセージの処理中に例外が発生しました: {Message}",
                message.Length > 300 ? message.Substring(0, 300) + "..." : message);
        }
    }

    // ----------------------------------------------------------------
    // ヘルパー
    // ----------------------------------------------------------------

    private static string GetStringProperty(JsonElement element, string propertyName)
    {
        // A missing property, or a value that is neither a string nor a number, yields "不明".
        if (!element.TryGetProperty(propertyName, out var prop))
            return "不明";

        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString() ?? "不明",
            JsonValueKind.Number => prop.GetRawText(),
            _ => "不明"
        };
    }

    // ----------------------------------------------------------------
    // 強制再接続と Dispose
    // ----------------------------------------------------------------

    /// <summary>
    /// WebSocket を強制的に切断して再接続する。
    /// 再接続中はアボートしない（デッドロック防止）。
    /// </summary>
    public void ForceReconnect()
    {
        lock (_lockObj)
        {
            if (_isDisposed)
                return;
            // A pending connect is left alone so that two attempts never overlap.
            if (_isConnectLoopRunning)
            {
                _logger.LogInformation("WebSocket は既に再接続中のためスキップしました");
                return;
            }

            _logger.LogInformation("WebSocket 強制再接続を実行しています...");
            _isAuthenticated = false;
            _isConnectLoopRunning = true;
        }

        try
        {
            // _socket is read outside the lock here. Aborting makes the receive loop's pending
            // receive fail, and its HandleReconnect then finds the flag set and does nothing.
            _socket?.Abort();
        }
        catch { }

        // Unlike HandleReconnect, this launches at once with no delay.
        _ = Task.Run(ConnectLoopAsync);
    }

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops.
        if (_isDisposed) return;
        _isDisposed = true;

        // The timer stops first, then cancellation wakes any receive, login wait or send, and
        // finally the socket is disposed under the lock.
        _pingTimer?.Dispose();
        _cts.Cancel();
        _cts.Dispose();

        lock (_lockObj)
        {
            _socket?.Dispose();
            _socket = null;
        }

        _logger.LogInformation("BitgetPrivateWebSocketClient を破棄しました");
    }

    // ----------------------------------------------------------------
    // 購読ハンドル（IDisposable）
    // ----------------------------------------------------------------

    private sealed class SubscriptionHandle : IDisposable
    {
        private readonly BitgetPrivateWebSocketClient _owner;
        private readonly string _stream;
        private readonly Action<string> _handler;
        /// <summary>
        /// Makes sure each handle calls Unsubscribe at most once, even if disposed repeatedly.
        /// </summary>
        private bool _disposed;

        public SubscriptionHandle(BitgetPrivateWebSocketClient owner, string stream, Action<string> handler)
        {
            _owner = owner;
            _stream = stream;
            _handler = handler;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _owner.Unsubscribe(_stream, _handler);
        }
    }
}
