using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Notifications;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Bybit;

/// <summary>
/// Bybit Private WebSocket 클라이언트.
/// 연결→인증(10초 만료)→subscribe, 재연결(3초), 하트비트(Ping 20초), 바이너리 수신, JSON 디스패치 통합 파이프라인입니다.
/// </summary>
public sealed class BybitPrivateWebSocketClient : IDisposable
{
    /// <summary>
    /// Ping interval. The timer first fires 20 seconds after each connection and then every 20
    /// seconds, so at least one ping goes out inside each 35-second receive window.
    /// </summary>
    private const int HeartbeatIntervalSeconds = 20;
    /// <summary>
    /// Used both in the receive-loop error path and in HandleDisconnection. An error therefore
    /// waits 3 seconds, and then 3 more if a reconnect is started: 6 seconds before the reconnect
    /// task runs.
    /// </summary>
    private const int DefaultReconnectDelaySeconds = 3;
    /// <summary>
    /// Limits the wait for the auth reply. This is separate from the 10000 ms expires value that
    /// goes into the signature.
    /// </summary>
    private const int AuthTimeoutSeconds = 10; // auth 응답 대기 10초

    private readonly ICredentialStorage _credentialStorage;
    private readonly string _wsUrl;
    private readonly IConnectionStatusNotifier _statusNotifier;
    private readonly IServerTimeSynchronizer _timeSynchronizer;
    private readonly ILogger<BybitPrivateWebSocketClient> _logger;
    /// <summary>
    /// One token shared by connect, receive, send and the auth wait. Only Dispose cancels and
    /// disposes it.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Guards _subscriptions, _ws and the state flags. Fields read outside it are only snapshots.
    /// </summary>
    private readonly object _lock;

    /// <summary>
    /// Serializes sends so only one SendAsync runs on the socket at a time.
    /// </summary>
    private readonly object _sendLock = new object();

    /// <summary>
    /// 등록된 구독: Topic → Handlers (장기 유지)
    /// </summary>
    private readonly Dictionary<string, List<Action<string>>> _subscriptions;

    /// <summary>
    /// WebSocket 연결
    /// </summary>
    private ClientWebSocket? _ws;

    /// <summary>
    /// Heartbeat 타이머
    /// </summary>
    private Timer? _heartbeatTimer;

    /// <summary>
    /// 인증 완료 여부
    /// </summary>
    private bool _isAuthenticated;

    /// <summary>
    /// 재연결 중 여부
    /// </summary>
    private bool _isReconnecting;

    /// <summary>
    /// 수신 루프 실행 여부
    /// </summary>
    private bool _receiversStarted;

    /// <summary>
    /// 서비스 중지 여부
    /// </summary>
    private bool _isStopped;

    /// <summary>
    /// 마지막 메시지 수신 시각 (UTC)
    /// </summary>
    private DateTime _lastMessageTime;

    /// <summary>
    /// auth 응답 대기용 TaskCompletionSource
    /// </summary>
    private TaskCompletionSource<bool>? _authResponseTcs;

    /// <summary>
    /// 인증 완료 여부를 반환합니다.
    /// </summary>
    public bool IsAuthenticated => _isAuthenticated;

    /// <summary>
    /// BybitPrivateWebSocketClient를 생성합니다.
    /// </summary>
    /// <param name="credentialStorage">자격증명 저장소</param>
    /// <param name="wsUrl">Private WebSocket URL</param>
    /// <param name="statusNotifier">연결 상태 통지기</param>
    /// <param name="timeSynchronizer">서버 시간 동기화 서비스</param>
    /// <param name="logger">로거</param>
    public BybitPrivateWebSocketClient(
        ICredentialStorage credentialStorage,
        string wsUrl,
        IConnectionStatusNotifier statusNotifier,
        IServerTimeSynchronizer timeSynchronizer,
        ILogger<BybitPrivateWebSocketClient> logger)
    {
        _credentialStorage = credentialStorage;
        _wsUrl = wsUrl;
        _statusNotifier = statusNotifier;
        _timeSynchronizer = timeSynchronizer;
        _logger = logger;
        _cts = new CancellationTokenSource();
        _lock = new object();
        _subscriptions = new Dictionary<string, List<Action<string>>>();

        _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_Structured_Param1_WebSocket_Param2, _wsUrl);
    }

    /// <summary>
    /// 메시지 핸들러를 등록하고 구독 해제용 객체를 반환합니다.
    /// 인증된 상태면 즉시 subscribe 합니다.
    /// </summary>
    /// <param name="topic">구독할 토픽(예: order, wallet)</param>
    /// <param name="onMessage">메시지 콜백</param>
    /// <returns>Dispose 시 구독을 해제하는 객체</returns>
    public IDisposable Subscribe(string topic, Action<string> onMessage)
    {
        lock (_lock)
        {
            // Only the first handler of a topic causes a server subscribe. Later handlers share
            // that subscription.
            var isNewTopic = !_subscriptions.ContainsKey(topic);
            if (isNewTopic)
            {
                _subscriptions[topic] = new List<Action<string>>();
            }

            _subscriptions[topic].Add(onMessage);
            _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_Structured_Param1_Param2_Param3, topic, isNewTopic, _subscriptions[topic].Count);

            // 인증된 상태에서 새로운 토픽인 경우에만 즉시 구독
            if (_isAuthenticated && isNewTopic)
            {
                // Sent while the lock is held, and the send blocks until complete. Before
                // authentication the topic is not sent here; the snapshot after auth sends it
                // instead.
                SendSubscribeRequest(topic);
            }
        }

        // 필요 시 연결(백그라운드)
        EnsureConnectionAsync();
        
        // 수신 루프 시작
        StartReceiveLoopAsync();

        // The returned object holds this exact delegate, so disposing it removes this registration
        // only.
        return new Subscription(this, topic, onMessage);
    }

    /// <summary>
    /// 구독을 해제합니다.
    /// </summary>
    /// <param name="topic">토픽</param>
    /// <param name="handler">핸들러</param>
    internal void Unsubscribe(string topic, Action<string> handler)
    {
        lock (_lock)
        {
            if (!_subscriptions.TryGetValue(topic, out var handlers))
            {
                return;
            }

            // List.Remove drops one matching delegate, so a delegate added twice needs two
            // disposals.
            handlers.Remove(handler);
            _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_Structured_Param1_Param2, topic, handlers.Count);

            // 핸들러가 없으면 토픽 자체 제거 + 즉시 unsubscribe 요청(가능할 때)
            if (handlers.Count == 0)
            {
                _subscriptions.Remove(topic);
                // Requested even when not authenticated. SendWebSocketRequest drops it silently if
                // the socket is not open.
                SendUnsubscribeRequest(topic);
            }
        }
    }

    /// <summary>
    /// 연결을 보장합니다(연결/인증/subscribe) 백그라운드에서 경쟁하지 않도록 _isReconnecting로 동시 시도 방지.
    /// 내부에서 subscribe까지 마치므로 개별 구독마다 재-subscribe하지 않습니다.
    /// </summary>
    private void EnsureConnectionAsync()
    {
        bool needReconnect;

        lock (_lock)
        {
            // Only one connect attempt at a time. The flag is set under the lock, so concurrent
            // callers start a single task.
            needReconnect = !_isReconnecting &&
                            (_ws == null || _ws.State != WebSocketState.Open);

            if (needReconnect)
            {
                _isReconnecting = true;
            }
        }

        if (needReconnect)
        {
            // Fire-and-forget: Subscribe returns before the connection exists.
            Task.Run(ReconnectWithRetryAsync);
        }
    }

    /// <summary>
    /// 연결 후 인증·토픽 재-subscribe까지 수행합니다.
    /// 실패하면 재연결 중 표시를 해제하고 종료합니다.
    /// </summary>
    private async Task ReconnectWithRetryAsync()
    {
        // Every early exit must clear _isReconnecting; otherwise EnsureConnectionAsync and
        // HandleDisconnection never start another attempt.
        try
        {
            string? apiKey = null;
            string? secretKey = null;

            try
            {
                // Private 연결 전에 자격증명 확인
                var validatedCredentials = await _credentialStorage.Get("Bybit");
                // Without valid credentials no connection is made and nothing retries from here.
                // Registered topics stay in _subscriptions.
                if (validatedCredentials == null || !validatedCredentials.IsValid)
                {
                    _logger.LogWarning(Properties.Resources.BybitPrivateWebSocketClient_Credential_Invalid);
                    lock (_lock)
                    {
                        _isReconnecting = false;
                    }
                    return;
                }

                apiKey = validatedCredentials.ApiKey;
                secretKey = validatedCredentials.SecretKey;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, Properties.Resources.BybitPrivateWebSocketClient_CredentialLoadFailed);
                lock (_lock)
                {
                    _isReconnecting = false;
                }
                return;
            }

            _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_ConnectToWebSocket, _wsUrl);
            // Connected on a local socket and swapped into _ws only on success, so a failed
            // attempt leaves the current _ws untouched.
            var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri(_wsUrl), _cts.Token);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                _logger.LogError(ex, Properties.Resources.BybitPrivateWebSocketClient_ConnectFailed_Param1, _wsUrl);

                lock (_lock)
                {
                    _isReconnecting = false;
                }
                return;
            }

            // 새 소켓 장착
            lock (_lock)
            {
                // The old socket is replaced under the lock. _isAuthenticated is reset so
                // Subscribe holds back topic sends until auth completes.
                _ws?.Dispose();
                _ws = socket;
                _isAuthenticated = false;
                // Restarts the last-message clock for the new socket.
                _lastMessageTime = DateTime.UtcNow;
                _isReconnecting = false;
            }

            _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_ConnectionSuccess);
            _statusNotifier.Notify(new ConnectionStatusInfo(ConnectionState.Connected, "Bybit Private WebSocket connected", 0));

            // One timer per connection; StartHeartbeat disposes the previous one.
            StartHeartbeat();

            // The auth reply is read by the receive loop, which completes _authResponseTcs, so the
            // loop must be running for this to succeed.
            var authSuccess = await AuthenticateAsync(apiKey, secretKey);
            if (!authSuccess)
            {
                _logger.LogError(Properties.Resources.BybitPrivateWebSocketClient_AuthenticationFailed);

                // 인증 실패 시 연결 종료
                socket.Abort();
                return;
            }

            // Snapshot under the lock, sends outside it. A topic subscribed after _isAuthenticated
            // is set is sent by Subscribe itself.
            string[] topicsToResubscribe;
            lock (_lock)
            {
                _isAuthenticated = true;

                // 구독 목록 스냅샷(인증 완료 후 재-subscribe)
                topicsToResubscribe = _subscriptions.Keys.ToArray();
            }

            // 인증 이후에만 구독 전송
            foreach (var topic in topicsToResubscribe)
            {
                SendSubscribeRequest(topic);
            }

            _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_RequestedResubscribeBeforeAuth_Structured, topicsToResubscribe.Length);

            // 상태/민감 정보 초기화
            apiKey = null;
            secretKey = null;
            socket = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Properties.Resources.BybitPrivateWebSocketClient_ReconnectError);

            lock (_lock)
            {
                _isReconnecting = false;
            }
        }
    }

    /// <summary>
    /// 메시지 수신 루프 시작(연결과 독립적으로 보장).
    /// 재연결 시에도 동일 수신 루프가 재사용되도록 소켓 존재/상태를 매 반복마다 점검합니다.
    /// </summary>
    private void StartReceiveLoopAsync()
    {
        lock (_lock)
        {
            if (_receiversStarted)
            {
                return;
            }

            _receiversStarted = true;
        }

        Task.Run(ReceiveLoop, _cts.Token);
    }

    /// <summary>
    /// 수신 루프(소켓 재연결에 자동 추종)
    /// </summary>
    private void ReceiveLoop()
    {
        _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_StartReceiveLoop);

        // 64 KiB per receive call. Larger messages arrive over several calls and are joined in the
        // MemoryStream.
        var buffer = new byte[65536];

        // A single loop for the client's lifetime. It rereads _ws every pass, so it follows
        // reconnects without restarting.
        while (!_isStopped && !_cts.IsCancellationRequested)
        {
            try
            {
                ClientWebSocket? socket;
                lock (_lock)
                {
                    socket = _ws;
                }

                // While no socket is open, it polls every 200 ms. HandleDisconnection does nothing
                // if a reconnect is already running.
                if (socket?.State != WebSocketState.Open)
                {
                    // 연결이 준비될 때까지 가볍게 대기
                    Thread.Sleep(200);

                    // 혹시 연결이 끊긴 상태라면 재연결 시도 트리거
                    HandleDisconnection();
                    continue;
                }

                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                var connectionClosed = false;

                do
                {
                    CancellationTokenSource? linked = null;
                    try
                    {
                        linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        // 35 seconds with no data counts as a dead link, which is longer than the
                        // 20-second ping interval.
                        linked.CancelAfter(TimeSpan.FromSeconds(35));
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), linked.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        // 서비스 중지 시 조용히 종료
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // 수신 타임아웃 -> 재연결 경로로
                        _logger.LogWarning(Properties.Resources.BybitPrivateWebSocketClient_ReceiveTimeoutReconnect);
                        // Turned into WebSocketException so the outer catch clears auth, waits,
                        // and takes the reconnect path.
                        throw new WebSocketException(Properties.Resources.BybitPrivateWebSocketClient_ReceiveTimeout);
                    }
                    finally
                    {
                        linked?.Dispose();
                    }

                    // On a close frame, any partial message already in the MemoryStream is
                    // discarded.
                    if (result == null || result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning(Properties.Resources.BybitPrivateWebSocketClient_ConnectionClosed);

                        HandleDisconnection();
                        connectionClosed = true;
                        break;
                    }

                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // 연결 끊김 시 다음 반복에서 재확인
                if (connectionClosed)
                {
                    continue;
                }

                // 수신된 메시지가 있으면 타이머 갱신
                _lastMessageTime = DateTime.UtcNow;

                // Decoded only after EndOfMessage, so a multi-byte UTF-8 character split across
                // receive calls stays intact.
                var json = Encoding.UTF8.GetString(ms.ToArray());
                DispatchMessage(json);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                if (!_isStopped && !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, Properties.Resources.BybitPrivateWebSocketClient_ReceiveLoopError);

                    lock (_lock)
                    {
                        // Cleared so Subscribe stops sending requests until the next successful
                        // auth.
                        _isAuthenticated = false;
                    }

                    // 에러 시 3초 대기
                    Thread.Sleep(TimeSpan.FromSeconds(DefaultReconnectDelaySeconds));
                    HandleDisconnection();
                }
            }
        }
    }

    /// <summary>
    /// 연결 종료 처리
    /// </summary>
    private void HandleDisconnection()
    {
        bool shouldReconnect;
        
        lock (_lock)
        {
            // Reconnects only when none is running, the client is not stopped, and no open socket
            // exists.
            shouldReconnect = !_isReconnecting && !_isStopped && 
                              !_cts.IsCancellationRequested && 
                              (_ws == null || _ws.State != WebSocketState.Open);
            
            if (shouldReconnect)
            {
                _isReconnecting = true;
                _isAuthenticated = false;
            }
        }

        if (shouldReconnect)
        {
            // 3초 대기 후 재연결 시도
            Thread.Sleep(TimeSpan.FromSeconds(DefaultReconnectDelaySeconds));
            // The 3-second sleep above blocks the calling thread, usually the receive loop, before
            // the reconnect task starts.
            Task.Run(ReconnectWithRetryAsync);
        }
    }

    /// <summary>
    /// 수신 메시지 디스패치
    /// </summary>
    private void DispatchMessage(string rawJson)
    {
        try 
        {
            // Invalid JSON goes to the outer catch: it is logged and the message is dropped.
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;

            // 1. 인증 응답 처리 (op: "auth")
            if (root.TryGetProperty(Properties.Resources.BybitPrivateWebSocketClient_JsonField_Op, out var opValue) && opValue.GetString() == Properties.Resources.BybitPrivateWebSocketClient_Auth)
            {
                // A missing success field counts as failure. A non-boolean value throws to the
                // outer catch, _authResponseTcs is left unset, and AuthenticateAsync times out.
                var success = root.TryGetProperty(Properties.Resources.BybitPrivateWebSocketClient_JsonField_Success, out var successValue) && successValue.GetBoolean();
                var retMsg = root.TryGetProperty(Properties.Resources.BybitPrivateWebSocketClient_JsonField_RetMsg, out var retMsgValue) ? (retMsgValue.GetString() ?? Properties.Resources.BybitPrivateWebSocketClient_Unknown) : Properties.Resources.BybitPrivateWebSocketClient_Unknown;

                if (success)
                {
                    _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_AuthenticationResponse_Success_Structured, success);
                }
                else
                {
                    _logger.LogError(Properties.Resources.BybitPrivateWebSocketClient_AuthenticationResponse_Failed_Structured, success, retMsg, rawJson);
                }

                // 인증 응답 대기 중인 FSM에 전달
                _authResponseTcs?.TrySetResult(success);
                // _authResponseTcs is null when no auth wait is active, so an auth reply outside
                // that window is ignored.
                return;
            }

            // 2. 구독 응답 처리 (op: "subscribe")
            if (root.TryGetProperty(Properties.Resources.BybitPrivateWebSocketClient_JsonField_Op, out var subOpValue) && subOpValue.GetString() == Properties.Resources.BybitPrivateWebSocketClient_Subscribe)
            {
                _logger.LogDebug(Properties.Resources.BybitPrivateWebSocketClient_SubscribeResponseReceived);
                return;
            }

            // 3. 토픽 기반 메시지 처리
            if (!root.TryGetProperty(Properties.Resources.BybitPrivateWebSocketClient_JsonField_Topic, out var topicElement))
            {
                // Logs only the first 100 characters, followed by an ellipsis.
                _logger.LogDebug(Properties.Resources.BybitPrivateWebSocketClient_UnknownMessageInB_Param1, rawJson.Length > 100 ? rawJson.Substring(0, 100) + Properties.Resources.BybitPrivateWebSocketClient_Ellipsis : rawJson);
                return;
            }

            var topic = topicElement.GetString();

            if (string.IsNullOrEmpty(topic))
            {
                return;
            }

            List<Action<string>>? handlersSnapshot = null;
            lock (_lock)
            {
                if (_subscriptions.TryGetValue(topic, out var handlers))
                {
                    // Copied so handlers run outside the lock and may call Subscribe or
                    // Unsubscribe without a collection-modified error.
                    handlersSnapshot = handlers.ToList();
                }
            }

            // 핸들러가 아직 없어도 조용히 무시(초기 레이스 가능)
            if (handlersSnapshot == null)
            {
                return;
            }

            // 디스크립터로 분배
            foreach (var handler in handlersSnapshot)
            {
                try
                {
                    // Handlers run on the receive thread. Receiving pauses until they return, and
                    // one handler's exception does not skip the rest.
                    handler(rawJson);
                }
                catch (Exception handlerEx)
                {
                    _logger.LogError(handlerEx, Properties.Resources.BybitPrivateWebSocketClient_HandlerExceptionOccurredWhile_Param1, topic);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Properties.Resources.BybitPrivateWebSocketClient_MessageParsingFailedInB_Param1);
        }
    }

    /// <summary>
    /// 하트비트 타이머 시작
    /// </summary>
    private void StartHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        // The first ping is sent after 20 seconds, not immediately.
        _heartbeatTimer = new Timer(OnHeartbeatTimer, null, 
            TimeSpan.FromSeconds(HeartbeatIntervalSeconds), 
            TimeSpan.FromSeconds(HeartbeatIntervalSeconds));
    }

    /// <summary>
    /// 단일 토픽 subscribe 요청(연결/인증 완료 이후에만 호출)
    /// </summary>
    private void SendSubscribeRequest(string topic)
    {
        var request = Properties.Resources.BybitPrivateWebSocketClient_SubscribeRequest_FormatPattern + topic + Properties.Resources.BybitPrivateWebSocketClient_SubscribeRequest_FormatPatternEnd;
        SendWebSocketRequest(request);
    }

    /// <summary>
    /// 단일 토픽 unsubscribe 요청(연결/인증 완료 이후에만 호출)
    /// </summary>
    private void SendUnsubscribeRequest(string topic)
    {
        var request = Properties.Resources.BybitPrivateWebSocketClient_UnsubscribeRequest_FormatPattern + topic + Properties.Resources.BybitPrivateWebSocketClient_SubscribeRequest_FormatPatternEnd;
        SendWebSocketRequest(request);
    }

    /// <summary>
    /// 하트비트 타이머 콜백. Ping 전송.
    /// </summary>
    private void OnHeartbeatTimer(object? state)
    {
        SendPingRequest();
    }

    /// <summary>
    /// Bybit WebSocket Ping 요청을 전송합니다.
    /// </summary>
    private void SendPingRequest()
    {
        var request = Properties.Resources.BybitPrivateWebSocketClient_PingRequest_FormatPattern;
        SendWebSocketRequest(request);
    }

    /// <summary>
    /// 인증 요청을 전송하고 서버 응답을 기다립니다(최대 10초).
    /// expires는 현재 UTC 시각 기준 10초 후입니다.
    /// </summary>
    private async Task<bool> AuthenticateAsync(string apiKey, string secretKey)
    {
        // 현재 시각 기반 expires 설정 (10초 후 만료)
        var expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10000;
        // expires is the current Unix milliseconds plus 10000. For example, 1700000000000 becomes
        // 1700000010000. The same value is signed and sent.
        var sign = HmacSignatureHelper.CreateHmacSha256(Properties.Resources.BybitPrivateWebSocketClient_RealtimeAuthenticationMessage + expires, secretKey);

        var authRequest =
            Properties.Resources.BybitPrivateWebSocketClient_AuthRequest_FormatPattern1 + apiKey + Properties.Resources.BybitPrivateWebSocketClient_AuthRequest_FormatPattern2 + expires + Properties.Resources.BybitPrivateWebSocketClient_AuthRequest_FormatPattern3 + sign +
            Properties.Resources.BybitPrivateWebSocketClient_SubscribeRequest_FormatPatternEnd;

        // Only the first 8 characters of the key are logged.
        _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_SendingAuthenticationRequest_Structured_Param1_Param2_Param3, expires, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), apiKey.Length > 8 ? apiKey.Substring(0, 8) + Properties.Resources.BybitPrivateWebSocketClient_Ellipsis : Properties.Resources.BybitPrivateWebSocketClient_ApiKeyEmpty);

        SendWebSocketRequest(authRequest);

        // 타임아웃과 함께 응답 대기
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(AuthTimeoutSeconds));

        // 응답 TCS: 수신 루프에서 success에 따라 세팅
        _authResponseTcs = new TaskCompletionSource<bool>();

        try
        {
            return await _authResponseTcs.Task.WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(Properties.Resources.BybitPrivateWebSocketClient_AuthResponseTimeout_Structured_Param1, AuthTimeoutSeconds);
            return false;
        }
        finally
        {
            // Cleared on every exit path, so DispatchMessage stops delivering auth results once
            // the wait ends.
            _authResponseTcs = null;
        }
    }

    /// <summary>
    /// WebSocket 전송(텍스트)
    /// </summary>
    private void SendWebSocketRequest(string json)
    {
        ClientWebSocket? socket;
        lock (_lock)
        {
            socket = _ws;
        }

        // When no socket is open, the request is dropped without an error or a retry.
        if (socket?.State != WebSocketState.Open)
        {
            return;
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            // Blocks the calling thread until the send completes, including timer threads and
            // callers holding _lock.
            lock (_sendLock)
            {
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Properties.Resources.BybitPrivateWebSocketClient_WebSocketTransmissionFailed);
        }
    }

    /// <summary>
    /// 수동 재연결 강제(옵션)
    /// </summary>
    public void ForceReconnect()
    {
        lock (_lock)
        {
            if (_isStopped)
            {
                return;
            }
            
            // 이미 재연결 중이면 스킵
            if (_isReconnecting)
            {
                _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_AlreadyReconnecting);
                return;
            }
            
            _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_ForceReconnectSetting);
            _isAuthenticated = false;
            _isReconnecting = true;
        }

        try
        {
            // Aborted outside the lock. The receive loop's pending ReceiveAsync then fails and
            // takes its error path.
            _ws?.Abort();
        }
        catch
        {
            // 무시
        }

        Task.Run(ReconnectWithRetryAsync);
    }

    /// <summary>
    /// 리소스 정리
    /// </summary>
    public void Dispose()
    {
        // A second Dispose is a no-op.
        if (_isStopped)
        {
            return;
        }

        _isStopped = true;

        // 하트비트 타이머 해제
        _heartbeatTimer?.Dispose();

        // 태스크 중지 신호
        _cts.Cancel();
        // After this, _cts must not be touched. Loops stop because _isStopped is checked first.
        _cts.Dispose();

        // WebSocket 정리
        lock (_lock)
        {
            _ws?.Dispose();
            _ws = null;
        }

        _logger.LogInformation(Properties.Resources.BybitPrivateWebSocketClient_Disposed);
    }

    /// <summary>
    /// 구독 해제를 담당하는 IDisposable.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private readonly BybitPrivateWebSocketClient _service;
        private readonly string _topic;
        private readonly Action<string> _handler;
        private bool _isDisposed;

        public Subscription(BybitPrivateWebSocketClient service, string topic, Action<string> handler)
        {
            _service = service;
            _topic = topic;
            _handler = handler;
        }

        public void Dispose()
        {
            // Repeat disposals are ignored, so the handler is removed at most once per
            // Subscription.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _service.Unsubscribe(_topic, _handler);
        }
    }
}
