/*
 * Keeps one authenticated OKX V5 private WebSocket connection alive and passes its push frames to
 * callbacks registered per channel key. Subscribe adds a callback to the shared route table under
 * _lock. It also starts a background connect and a single receive loop, and returns a handle whose
 * Dispose removes the callback. The first callback for a key sends subscribe, and removing the
 * last one sends unsubscribe. ReconnectAsync reads credentials, opens a fresh socket, starts the
 * ping timer and logs in, waits until HandleFrame completes the login signal, then resends
 * subscribe for every key in the table. The receive loop reassembles frames and treats a close, an
 * error or 35 seconds of silence as a lost connection, with _isReconnecting guarding against
 * overlapping connects.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Okx;

/// <summary>
/// OKX Private WebSocket 客户端（V5）。
/// 支持 Subscribe / Unsubscribe，引用计数驱动频道订阅管理，自动重连。
/// </summary>
public sealed class OkxPrivateWebSocketClient : IDisposable
{
    /// <summary>
    /// Ping interval is shorter than the 35-second receive timeout in ReceiveLoop, so each pong
    /// reply counts as received data and keeps an idle but healthy connection from timing out.
    /// </summary>
    private const int HeartbeatSec          = 15;
    /// <summary>
    /// Used both after a receive exception and inside StartReconnectIfNeeded, so an exception path
    /// waits about 3 + 3 = 6 seconds before a new connect starts.
    /// </summary>
    private const int ReconnectFloorSec     = 3;
    private const int AuthenticateTimeoutSec = 10;

    private readonly ICredentialStorage _credentialStorage;
    private readonly string _wsUrl;
    private readonly IConnectionStatusNotifier _statusNotifier;
    private readonly IServerTimeSynchronizer _timeSynchronizer;
    private readonly ILogger<OkxPrivateWebSocketClient> _logger;
    /// <summary>
    /// Cancelled only by Dispose; linked tokens let that one cancel end connects, sends, receives,
    /// the login wait and the receive loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// _lock guards _routes, _socket and the state flags; _sendLock only serialises SendAsync,
    /// because a ClientWebSocket allows a single send at a time.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _sendLock = new();

    // 路由表：频道 Key（如 "orders:BTC-USDT-SWAP"）→ 回调列表
    private readonly Dictionary<string, List<Action<string>>> _routes = new();

    private ClientWebSocket? _socket;
    private Timer? _heartbeatTimer;
    /// <summary>
    /// True only after a successful login; Subscribe uses it to choose between sending subscribe at
    /// once and leaving it to the resend after login.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Set inside the same lock that checks it, so concurrent triggers cannot start overlapping
    /// connects.
    /// </summary>
    private bool _isReconnecting;
    /// <summary>
    /// Never reset: the loop is started once per client and waits on its own for a socket to
    /// appear.
    /// </summary>
    private bool _receiveLoopRunning;
    private bool _disposed;

    // 认证完成信号（接收到 event=login 响应后触发）
    private TaskCompletionSource<bool>? _authTcs;

    public bool IsAuthenticated => _connected;

    public OkxPrivateWebSocketClient(
        ICredentialStorage credentialStorage,
        string wsUrl,
        IConnectionStatusNotifier statusNotifier,
        IServerTimeSynchronizer timeSynchronizer,
        ILogger<OkxPrivateWebSocketClient> logger)
    {
        _credentialStorage = credentialStorage;
        _wsUrl             = wsUrl;
        _statusNotifier    = statusNotifier;
        _timeSynchronizer  = timeSynchronizer;
        _logger            = logger;
        _logger.LogInformation("OKX 私有 WebSocket 初始化，地址：{Url}", _wsUrl);
    }

    // ─────────────────────────────────────────────
    // 公共订阅 API
    // ─────────────────────────────────────────────

    /// <summary>
    /// 添加频道订阅并返回取消令牌（Dispose 时自动发送 unsubscribe）。
    /// </summary>
    public IDisposable Subscribe(string channelKey, Action<string> onMessage)
    {
        lock (_lock!)
        {
            var firstTime = !_routes.ContainsKey(channelKey);
            if (firstTime)
                _routes[channelKey] = new List<Action<string>>();

            _routes[channelKey].Add(onMessage);
            _logger.LogInformation("订阅频道 {Channel}（新频道={FirstTime}, 订阅数={Count}）",
                channelKey, firstTime, _routes[channelKey].Count);

            // Before login the key is only recorded, and ReconnectAsync subscribes it later; only
            // the first callback for a key sends a request, so two callers on one key cause one
            // subscribe.
            if (_connected && firstTime)
                SendSubscription(channelKey);
        }

        // Both calls only start background work, so Subscribe returns before the connection is up
        // and messages arrive later.
        EnsureConnected();
        EnsureReceiveLoopRunning();
        return new Subscription(this, channelKey, onMessage);
    }

    // ─────────────────────────────────────────────
    // 内部路由操作（由 Subscription 调用）
    // ─────────────────────────────────────────────

    internal void Unsubscribe(string channelKey, Action<string> onMessage)
    {
        lock (_lock!)
        {
            // Keys already removed are ignored, so a late Dispose after the last callback left
            // does nothing.
            if (!_routes.TryGetValue(channelKey, out var list)) return;

            // Remove drops the first matching delegate; the same delegate subscribed twice has two
            // entries, and each handle removes one.
            list.Remove(onMessage);
            _logger.LogInformation("取消订阅 {Channel}（剩余回调={Count}）", channelKey, list.Count);

            // Unsubscribe goes out only when the last callback leaves; if the socket is not open,
            // SendRaw drops it.
            if (list.Count == 0)
            {
                _routes.Remove(channelKey);
                SendUnsubscription(channelKey);
            }
        }
    }

    // ─────────────────────────────────────────────
    // 连接与重连
    // ─────────────────────────────────────────────

    private void EnsureConnected()
    {
        bool doReconnect;
        lock (_lock!)
        {
            // Nothing starts while a connect is pending or the socket is Open.
            doReconnect = !_isReconnecting
                          && (_socket == null || _socket.State != WebSocketState.Open);
            if (doReconnect) _isReconnecting = true;
        }

        if (doReconnect)
            _ = Task.Run(() => ReconnectAsync());
    }

    private async Task ReconnectAsync()
    {
        try
        {
            OkxCredentials? credentials;
            try
            {
                // Missing, non-OKX or invalid credentials end the attempt with the flag cleared;
                // the receive loop, which polls for a socket, schedules the next try.
                credentials = await _credentialStorage.Get(ExchangeIds.Okx) as OkxCredentials;
                if (credentials == null || !credentials.IsValid)
                {
                    _logger.LogWarning("OKX 凭证未配置，无法连接私有 WS");
                    lock (_lock!) _isReconnecting = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "读取 OKX 凭证失败");
                lock (_lock!) _isReconnecting = false;
                return;
            }

            _logger.LogInformation("正在连接 OKX 私有 WS：{Url}", _wsUrl);

            // A fresh ClientWebSocket is created each attempt, since one instance can connect only
            // once.
            var newSocket = new ClientWebSocket();
            try
            {
                await newSocket.ConnectAsync(new Uri(_wsUrl), _cts.Token);
            }
            catch (Exception ex)
            {
                newSocket.Dispose();
                _logger.LogError(ex, "WS 连接失败：{Url}", _wsUrl);
                lock (_lock!) _isReconnecting = false;
                return;
            }

            // The swap happens under _lock because SendRaw and ReceiveLoop copy _socket under the
            // same lock. Clearing _isReconnecting here lets a drop during login start another
            // connect.
            lock (_lock!)
            {
                _socket?.Dispose();
                _socket          = newSocket;
                _connected       = false;
                _isReconnecting  = false;
            }

            _logger.LogInformation("WS 已连接，开始认证");
            // Connected is reported when the socket opens, before login has been confirmed.
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, "OKX 私有 WS", 0, null));

            StartHeartbeat();

            var authSuccess = await AuthenticateAsync(credentials);
            if (!authSuccess)
            {
                _logger.LogError("OKX 认证失败，正在断开重试");
                // Abort moves the socket out of Open, so the receive loop's pending receive fails
                // and its handler schedules the next attempt.
                newSocket.Abort();
                return;
            }

            // 认证成功后重新发送所有已注册频道的订阅
            string[] channelKeys;
            // Setting _connected and copying keys in one lock step means a key added concurrently
            // is either in this snapshot or sent by Subscribe itself.
            lock (_lock!)
            {
                _connected = true;
                channelKeys = _routes.Keys.ToArray();
            }

            foreach (var key in channelKeys)
                SendSubscription(key);

            _logger.LogInformation("OKX 认证成功，已恢复 {Count} 个频道订阅", channelKeys.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OKX 私有 WS 重连异常");
            lock (_lock!) _isReconnecting = false;
        }
    }

    private async Task<bool> AuthenticateAsync(OkxCredentials credentials)
    {
        // 签名算法：Base64(HmacSHA256(timestamp + "GET" + "/users/self/verify", secretKey))
        var timestamp = DateTimeOffset.UtcNow
            .AddMilliseconds(-_timeSynchronizer.OffsetMs)
            .ToUnixTimeSeconds()
            .ToString();
        var signature = HmacSignatureHelper.CreateHmacSha256Base64(
            timestamp + OkxConstant.METHOD + OkxConstant.LOGIN_END_POINT,
            credentials.SecretKey);

        var loginMessage = JsonSerializer.Serialize(new
        {
            op   = "login",
            args = new[]
            {
                new
                {
                    apiKey     = credentials.ApiKey,
                    passphrase = credentials.Passphrase,
                    timestamp,
                    sign       = signature
                }
            }
        });

        // Only a fixed constant is logged in place of the signature.
        _logger.LogInformation("发送 WS login 认证 | timestamp={Timestamp} | signature={Sign}",
            timestamp, OkxConstant.HIDDEN_KEY);
        SendRaw(loginMessage);

        // The 10-second timeout and Dispose both cancel this wait, and the catch reports either
        // one as a failed login.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(AuthenticateTimeoutSec));

        var authTcs = new TaskCompletionSource<bool>();
        // HandleFrame completes this through _authTcs, with true only when the login reply carries
        // code "0".
        _authTcs = authTcs;

        try
        {
            return await authTcs.Task.WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("WS login 认证超时（{Sec}s）", AuthenticateTimeoutSec);
            return false;
        }
        finally
        {
            // Cleared so a login event arriving with no attempt waiting completes nothing.
            _authTcs = null;
        }
    }

    // ─────────────────────────────────────────────
    // 频道订阅（subscribe / unsubscribe）
    // ─────────────────────────────────────────────

    /// <summary>解析频道 Key（如 "orders:BTC-USDT-SWAP"）并发送 subscribe 请求。</summary>
    private void SendSubscription(string channelKey)
    {
        // Incoming frames are routed by channel plus the echoed arg.instId in HandleFrame, so a
        // key's suffix must match that instId for its callbacks to fire.
        var (channel, instType) = ParseChannelKey(channelKey);

        var arg = instType is not null
            ? $"{{\"channel\":\"{channel}\",\"instType\":\"{instType}\"}}"
            : $"{{\"channel\":\"{channel}\"}}";

        var msg = $"{{\"op\":\"subscribe\",\"args\":[{arg}]}}";
        _logger.LogInformation("发送 subscribe：{Msg}", msg);
        SendRaw(msg);
    }

    /// <summary>
    /// Builds the same arg shape as SendSubscription with op "unsubscribe", so both requests name
    /// the channel identically.
    /// </summary>
    private void SendUnsubscription(string channelKey)
    {
        var (channel, instType) = ParseChannelKey(channelKey);

        var arg = instType is not null
            ? $"{{\"channel\":\"{channel}\",\"instType\":\"{instType}\"}}"
            : $"{{\"channel\":\"{channel}\"}}";

        var msg = $"{{\"op\":\"unsubscribe\",\"args\":[{arg}]}}";
        _logger.LogInformation("发送 unsubscribe：{Msg}", msg);
        SendRaw(msg);
    }

    /// <summary>"account"  → ("account", null)；"orders:BTC-USDT-SWAP" → ("orders", "BTC-USDT-SWAP")</summary>
    private static (string channel, string? instType) ParseChannelKey(string key)
    {
        // Splits at the first colon only: "a:b:c" gives ("a", "b:c"), and "orders:" gives
        // ("orders", ""), which is not null and is sent as an empty instType.
        var sep = key.IndexOf(':');
        return sep < 0
            ? (key, null)
            : (key[..sep], key[(sep + 1)..]);
    }

    // ─────────────────────────────────────────────
    // 心跳
    // ─────────────────────────────────────────────

    private void StartHeartbeat()
    {
        // The old timer is disposed on every reconnect, so timers never stack; the first ping
        // fires 15 s after start, then every 15 s.
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = new Timer(
            OnHeartbeat, null,
            TimeSpan.FromSeconds(HeartbeatSec),
            TimeSpan.FromSeconds(HeartbeatSec));
    }

    /// <summary>
    /// Runs on a thread-pool thread; pings are dropped while no socket is open.
    /// </summary>
    private void OnHeartbeat(object? _) => SendRaw("ping");

    // ─────────────────────────────────────────────
    // 发送
    // ─────────────────────────────────────────────

    private void SendRaw(string message)
    {
        ClientWebSocket? s;
        // The socket is copied under _lock but sent outside it, so a slow send blocks only other
        // senders, not route changes. The caller blocks until the send finishes, and failures are
        // only logged.
        lock (_lock!) s = _socket;

        if (s == null || s.State != WebSocketState.Open) return;

        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            lock (_sendLock)
                s.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token)
                 .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WS 发送失败（消息将在重连后恢复）");
        }
    }

    // ─────────────────────────────────────────────
    // 接收
    // ─────────────────────────────────────────────

    private void EnsureReceiveLoopRunning()
    {
        lock (_lock!)
        {
            if (_receiveLoopRunning) return;
            _receiveLoopRunning = true;
        }
        Task.Run(ReceiveLoop, _cts.Token);
    }

    private void ReceiveLoop()
    {
        _logger.LogInformation("WS 接收循环已启动");
        // A 64 KiB buffer is used per read; longer messages are appended to the MemoryStream
        // across reads until EndOfMessage.
        var buffer = new byte[65536];

        while (!_disposed && !_cts.IsCancellationRequested)
        {
            try
            {
                ClientWebSocket? s;
                lock (_lock!) s = _socket;

                if (s == null || s.State != WebSocketState.Open)
                {
                    // With no open socket the loop polls every 200 ms, and StartReconnectIfNeeded
                    // decides whether to connect.
                    Thread.Sleep(200);
                    StartReconnectIfNeeded();
                    continue;
                }

                using var ms = new MemoryStream();
                WebSocketReceiveResult? result = null;
                var closed = false;

                do
                {
                    try
                    {
                        // 35s 内若无任何数据，触发超时以检测 NAT 半断线。
                        using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        recvCts.CancelAfter(TimeSpan.FromSeconds(35));
                        result = s.ReceiveAsync(new ArraySegment<byte>(buffer), recvCts.Token)
                                  .GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("WS 接收超时（35s 无数据），强制重连");
                        throw new WebSocketException("Receive timeout — probable NAT silent disconnect");
                    }
                    // After a close frame the socket state is no longer Open, so
                    // StartReconnectIfNeeded does schedule a connect.
                    if (result == null || result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning("WS 已关闭（远端 CLOSE 帧或连接关闭）");
                        StartReconnectIfNeeded();
                        closed = true;
                        break;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (closed) continue;

                var text = Encoding.UTF8.GetString(ms.ToArray());
                // Pong replies to the heartbeat are dropped before JSON parsing.
                if (text == OkxConstant.PONG) continue;

                HandleFrame(text);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Marks the client not logged in, waits, then asks for a reconnect;
                // StartReconnectIfNeeded does nothing while ForceReconnect or another attempt is
                // in progress.
                if (!_disposed && !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "WS 接收异常，3s 后触发重连");
                    lock (_lock!) _connected = false;
                    Thread.Sleep(TimeSpan.FromSeconds(ReconnectFloorSec));
                    StartReconnectIfNeeded();
                }
            }
        }
    }

    private void StartReconnectIfNeeded()
    {
        bool doReconnect;
        lock (_lock!)
        {
            // Re-checks every condition under the lock, because the receive loop and close
            // handling can both reach here for the same drop.
            doReconnect = !_isReconnecting
                          && !_disposed
                          && !_cts.IsCancellationRequested
                          && (_socket == null || _socket.State != WebSocketState.Open);
            if (doReconnect)
            {
                _isReconnecting = true;
                _connected      = false;
            }
        }

        if (doReconnect)
        {
            // The wait runs on the caller's thread, so the receive loop pauses here too.
            Thread.Sleep(TimeSpan.FromSeconds(ReconnectFloorSec));
            _ = Task.Run(ReconnectAsync);
        }
    }

    // ─────────────────────────────────────────────
    // 消息路由
    // ─────────────────────────────────────────────

    private void HandleFrame(string json)
    {
        try
        {
            // The log keeps at most the first 500 characters of a frame.
            _logger.LogInformation("WS 收到原始帧：{Json}", json.Length > 500 ? json[..500] + "…" : json);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // login 响应：处理 authentication response，跳过后续 op 分支
            if (root.TryGetProperty("event", out var evEl))
            {
                var ev = evEl.GetString();

                if (ev == "login")
                {
                    // A missing code or msg becomes "", so any reply without code "0" fails the
                    // login.
                    var code = root.TryGetProperty("code", out var codeEl)
                        ? codeEl.GetString() ?? "" : "";
                    var msg  = root.TryGetProperty("msg", out var msgEl)
                        ? msgEl.GetString() ?? "" : "";

                    if (code == "0")
                        _logger.LogInformation("OKX 私有 WS 认证成功");
                    else
                        _logger.LogError("OKX 私有 WS 认证失败 code={Code} msg={Msg}", code, msg);

                    _authTcs?.TrySetResult(code == "0");
                    return;
                }

                // 其余控制事件（subscribe 确认、error 等）仅记录日志
                if (ev is "subscribe" or "unsubscribe" or "error")
                {
                    _logger.LogInformation("WS 事件：{Ev}", json.Length > 300 ? json[..300] + "…" : json);
                    return;
                }
            }

            // 推送消息必须含 "arg"
            if (!root.TryGetProperty("arg", out var argEl)) return;

            // For arg {"channel":"orders","instId":"BTC-USDT-SWAP"}, the key is "orders", then
            // OkxConstant.CHANNEL_KEY_SPLIT, then the instId; without instId it is just "orders".
            var channel = argEl.TryGetProperty("channel", out var chEl) ? chEl.GetString() : null;
            var instId  = argEl.TryGetProperty("instId",  out var idEl) ? idEl.GetString() : null;

            if (string.IsNullOrEmpty(channel)) return;

            var channelKey = !string.IsNullOrEmpty(instId)
                ? $"{channel}{OkxConstant.CHANNEL_KEY_SPLIT}{instId}"
                : channel;
            
            List<Action<string>>? callbacks;
            // The list is copied under the lock and invoked outside it, so a callback can
            // subscribe or unsubscribe without deadlock or breaking the iteration.
            lock (_lock!)
                callbacks = _routes.TryGetValue(channelKey, out var list) ? new List<Action<string>>(list) : null;

            if (callbacks is not null)
            {
                _logger.LogInformation("WS 分发：频道={Channel} 回调数={Count}",
                    channelKey, callbacks.Count);
                foreach (var cb in callbacks)
                {
                    // Every callback gets the whole raw JSON frame, and one throwing callback does
                    // not stop the rest.
                    try { cb(json); }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "WS 频道回调异常：{Channel}", channelKey);
                    }
                }
            }
            else
            {
                _logger.LogWarning("WS 收到未注册频道消息：{Channel}", channelKey);
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON, or a non-string value in a field read above, is logged and the frame
            // is dropped.
            _logger.LogError(ex, "WS 消息解析失败");
        }
    }
    
    /// <summary>
    /// Marks the client as reconnecting under the lock and aborts the current socket, so the
    /// receive loop's pending receive fails and its reconnect request is ignored. Then it starts
    /// ReconnectAsync itself, even when no routes exist.
    /// </summary>
    public void ForceReconnect()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
 
            if (_isReconnecting)
            {
                _logger.LogInformation("OKX 私有 WS 重连已在进行中，忽略 ForceReconnect");
                return;
            }
 
            _logger.LogInformation("OKX 私有 WS 主动强制重连（WakeupMonitor 触发）");
 
            // 标记未连接，让后续订阅路径触发新连接；标记重连中防止竞争
            _connected      = false;
            _isReconnecting = true;
        }
 
        // 关闭当前 Socket：使 ReceiveLoop 中正在进行的 ReceiveAsync 立即
        // 收到 WebSocketException，从而进入现有重连路径
        try
        {
            _socket?.Abort();
        }
        catch
        {
            // Abort 失败不影响后续重连
        }
 
        // 独立启动重连协程（即使当前无订阅者也主动连接）
        _ = Task.Run(ReconnectAsync);
    }
    
    // ─────────────────────────────────────────────
    // Dispose
    // ─────────────────────────────────────────────

    public void Dispose()
    {
        // Cancelling _cts ends the receive loop and any pending login wait; clearing _socket under
        // the lock turns later sends into no-ops.
        if (_disposed) return;
        _disposed = true;

        _heartbeatTimer?.Dispose();
        _cts.Cancel();
        _cts.Dispose();

        lock (_lock!)
        {
            _socket?.Dispose();
            _socket = null;
        }

        _logger.LogInformation("OKX 私有 WebSocket 已释放");
    }

    // ─────────────────────────────────────────────
    // 订阅句柄（IDisposable）
    // ─────────────────────────────────────────────

    /// <summary>持有单条频道订阅，Dispose 时发送 unsubscribe。</summary>
    private sealed class Subscription : IDisposable
    {
        private readonly OkxPrivateWebSocketClient _owner;
        private readonly string     _channelKey;
        private readonly Action<string> _callback;
        private bool _disposed;

        public Subscription(OkxPrivateWebSocketClient owner, string channelKey, Action<string> callback)
        {
            _owner      = owner;
            _channelKey = channelKey;
            _callback   = callback;
        }

        /// <summary>
        /// The flag makes Dispose idempotent, so a second call cannot remove another handle's entry
        /// for the same delegate.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _owner.Unsubscribe(_channelKey, _callback);
        }
    }
}
