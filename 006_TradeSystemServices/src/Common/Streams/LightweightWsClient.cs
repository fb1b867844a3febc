using System.IO;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.WebSocket;

namespace TradeSystem.Services.Common.Streams;

/// <summary>
/// 경량 WebSocket 클라이언트 (System.Net.WebSockets 기반)
/// 현물 서비스에서 Futures-WebSocket 의존 없이 사용
/// 단일 연결(Connect) + 명시적 구독(Subscribe)을 통한 동적 채널 추가 지원
///
/// 구독 패턴 지원:
///
/// 1. Combined Streams: URL에 이미 스트림이 포함된 경우
///    Uri = wss://stream.binance.com/stream?streams=btcusdt@trade/ethusdt@kline_1m
///
/// 2. Subscribe 패턴: 거래소별 형식 API
///    - 바이낸스: {"method": "SUBSCRIBE", "params": ["btcusdt@trade"], "id": 1}
///    - 업비트: [{"ticket":"uuid"}, {"type":"ticker","codes":["KRW-BTC"]}]
///    - 빗썸: {"type":"trade","symbols":["BTC_KRW"]}
/// </summary>
public sealed class LightweightWsClient : IDisposable
{
    private readonly string _baseUrl;
    private readonly string _label;
    private readonly string? _serviceName;
    private readonly IExchangeProtocol _protocol;
    private readonly Action<string, string> _onMessage;
    private readonly IConnectionStatusNotifier? _statusNotifier;
    private readonly ILogger _logger;

    private readonly CancellationTokenSource _cts = new();
    private ClientWebSocket? _ws;
    private Task? _receiveTask;
    private Timer? _pingTimer;
    private DateTime _lastMessageAt;
    private DateTime _lastPongAt;
    private bool _disposed;

    /// <summary>연결 해제 이벤트</summary>
    public event Action? OnDisconnected;

    /// <param name="baseUrl">
    /// WebSocket URL (프로토콜이 BuildCombinedStreamUrl을 조합할 수 있음)
    /// </param>
    /// <param name="label">로그 라벨</param>
    /// <param name="protocol">거래소 프로토콜 (이벤트 타입/심볼 추출, 핑/퐁)</param>
    /// <param name="onMessage">
    /// 메시지 수신 콜백 (eventType, symbol)
    /// - eventType: 이벤트 타입 (trade, kline, ticker, depth 등)
    /// - symbol: 대문자 심볼 (예: BTCUSDT, KRW-BTC)
    /// </param>
    /// <param name="logger">로거</param>
    /// <param name="serviceName">
    /// 서비스 이름 (연결 상태 알림용).
    /// null이면 상태 알림 생략.
    /// </param>
    /// <param name="statusNotifier">
    /// 연결 상태 알림 (Connecting/Connected/Disconnected/Reconnecting).
    /// null이면 상태 알림 생략.
    /// </param>
    public LightweightWsClient(string baseUrl, string label, IExchangeProtocol protocol, Action<string, string> onMessage, ILogger logger, string? serviceName = null, IConnectionStatusNotifier? statusNotifier = null)
    {
        _baseUrl = baseUrl;
        _label = label;
        _protocol = protocol;
        _onMessage = onMessage;
        _logger = logger;
        _serviceName = serviceName;
        _statusNotifier = statusNotifier;
    }

    public WebSocketState State => _ws?.State ?? WebSocketState.None;
    public string Label => _label;

    /// <summary>
    /// 연결 중 결합 스트림으로 한 번에 연결합니다.
    /// 결합 스트림이 null이거나 비어있으면 단일 URL만 사용합니다.
    /// </summary>
    public async Task ConnectAsync(IReadOnlyCollection<string>? combinedStreams, CancellationToken ct)
    {
        ThrowIfDisposed();

        // An already open connection returns early, so a second call never starts a second receive
        // loop or ping timer.
        if (_ws?.State == WebSocketState.Open)
        {
            return;
        }

        // A ClientWebSocket cannot be reconnected once used, so any previous instance is disposed
        // and a fresh one is created for each connect.
        _ws?.Dispose();
        _ws = new ClientWebSocket();
        // An application-level ping from the protocol turns off the built-in keep-alive
        // (TimeSpan.Zero), so only one ping mechanism runs. Otherwise the socket sends its own
        // keep-alive every 20 seconds.
        _ws.Options.KeepAliveInterval = _protocol.CreatePingMessage() != null
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(20);
        if (_protocol.HandshakeHeaders != null)
        {
            foreach (var header in _protocol.HandshakeHeaders)
                _ws.Options.SetRequestHeader(header.Key, header.Value);
        }

        var url = _baseUrl;

        // 프로토콜이 결합 스트림 URL 지원하면 URL 조합
        if (combinedStreams != null && combinedStreams.Count > 0)
        {
            // A null result means the protocol does not build combined URLs, and the plain base
            // URL is kept.
            var combinedUrl = _protocol.BuildCombinedStreamUrl(_baseUrl, combinedStreams);
            if (combinedUrl != null)
            {
                url = combinedUrl;
            }
        }

        _logger.LogInformation("[WS] {Label} connecting to {Url} ({Count} streams)",
            _label, url, combinedStreams?.Count ?? 0);
        // new Uri throws UriFormatException on a malformed URL, before any network work is done.
        await _ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);

        // Both timestamps restart at connect time, so the idle time in later error logs is
        // measured from this connection and not from an earlier one.
        _lastMessageAt = DateTime.UtcNow;
        _lastPongAt = DateTime.UtcNow;
        _logger.LogInformation("[WS] {Label} connected", _label);
        NotifyStatus(ConnectionState.Connected);

        // 수신 루프 시작 (Fire-and-forget)
        _receiveTask = Task.Run(ReceiveLoopAsync, _cts.Token);

        // Ping 타이머 (Post-Connect Ping 패턴 — Subscribe 형식 WS만)
        if (_protocol.CreatePingMessage() != null)
        {
            // The first ping goes out one full interval after connecting and then repeats at that
            // same period. The interval is truncated to whole milliseconds and must fit in an int.
            var intervalMs = (int)_protocol.PingInterval.TotalMilliseconds;
            _pingTimer = new Timer(OnPingTimer, null, intervalMs, intervalMs);
        }
    }

    /// <summary>
    /// 메시지 전송 (구독 메시지, 핑 등)
    /// </summary>
    public async Task SendAsync(string message, CancellationToken ct)
    {
        ThrowIfDisposed();

        if (_ws?.State != WebSocketState.Open)
        {
            throw new InvalidOperationException($"[WS] {_label} not connected (state={_ws?.State})");
        }

        var bytes = Encoding.UTF8.GetBytes(message);
        await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// WebSocket 연결 닫기
    /// </summary>
    public async Task CloseAsync(CancellationToken ct)
    {
        try
        {
            if (_ws?.State == WebSocketState.Open || _ws?.State == WebSocketState.CloseReceived)
            {
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[WS] {Label} close error (ignored)", _label);
        }
    }

    /// <summary>
    /// 수신 루프 (바이트 조립 + 메시지 파싱)
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        // A 64 KiB buffer is reused for every read. Larger messages arrive as several frames and
        // are joined in the MemoryStream until EndOfMessage.
        var buffer = new byte[65536];

        while (!_disposed && !_cts.IsCancellationRequested && _ws != null)
        {
            try
            {
                // A new stream per message keeps frames of different messages from mixing.
                using var stream = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);

                    // A close frame ends the loop without answering the close. The socket is left
                    // in CloseReceived, which CloseAsync still accepts.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogInformation("[WS] {Label} close frame received: {Status}: {Description}",
                            _label, result.CloseStatus, result.CloseStatusDescription);
                        RaiseDisconnected();
                        return;
                    }

                    stream.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // This is updated only after a complete message, so idle means time since the last
                // whole message and not the last frame.
                _lastMessageAt = DateTime.UtcNow;

                // 메시지 파싱 (Text/Binary)
                try
                {
                    // Parse failures are logged and the loop keeps reading, so one malformed
                    // message does not drop the connection.
                    HandleMessage(result.MessageType, stream);
                }
                catch (Exception parseEx)
                {
                    _logger.LogError(parseEx, "[WS] {Label} parse error", _label);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Exception root = ex;

                // The innermost exception is used so a SocketException wrapped inside a
                // WebSocketException still yields its error code.
                while (root.InnerException != null)
                {
                    root = root.InnerException;
                }

                int? errorCode = (root as System.Net.Sockets.SocketException)?.ErrorCode;
                TimeSpan idle = DateTime.UtcNow - _lastMessageAt;

                _logger.LogWarning("[WS] {Label} stream error: {Type}{Code}: {Message}, idle={Idle}s",
                    _label, ex.GetType().Name, errorCode, root.Message, (int)idle.TotalSeconds);
                // Any receive error other than cancellation ends the loop after one disconnect
                // notification. This client does not reconnect by itself.
                RaiseDisconnected();
                break;
            }
        }
    }

    /// <summary>
    /// 메시지 파싱 및 이벤트 디스패치
    /// </summary>
    private void HandleMessage(WebSocketMessageType messageType, MemoryStream stream)
    {
        (string? eventType, string? symbol) parsed;
        string? text = null;
        var data = new ReadOnlyMemory<byte>(stream.GetBuffer(), 0, (int)stream.Length);

        if (messageType == WebSocketMessageType.Text)
        {
            // GetBuffer returns the backing array without copying. Its capacity can exceed the
            // written data, so the read must be bounded by Length.
            text = Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);

            // Pong replies only refresh the pong timestamp and are never passed to the message
            // callback.
            if (_protocol.IsPongMessage(text))
            {
                _lastPongAt = DateTime.UtcNow;
                return;
            }

            parsed = _protocol.ParseTextMessage(text);
        }
        else if (messageType == WebSocketMessageType.Binary)
        {
            parsed = _protocol.ParseBinaryMessage(data);
        }
        else
        {
            return;
        }

        // Messages without both an event type and a symbol are not data: a server heartbeat is
        // answered, a failed acknowledgement is logged, the rest are dropped silently.
        if (parsed.eventType == null || parsed.symbol == null)
        {
            HandleSystemMessage(data, text);
            return;
        }

        _onMessage(parsed.eventType, parsed.symbol);
    }

    /// <summary>
    /// 시스템 메시지 처리 (서버 하트비트 응답, 구독 실패 로그)
    /// </summary>
    private void HandleSystemMessage(ReadOnlyMemory<byte> data, string? text)
    {
        var reply = _protocol.GetHeartbeatReply(data, text);
        if (reply != null)
        {
            SendAsync(reply, _cts.Token)
                .ContinueWith(OnPingCompleted, TaskScheduler.Default);
            return;
        }

        var systemText = text ?? _protocol.DecodeBinarySystemMessage(data);
        if (systemText == null)
        {
            return;
        }

        var error = _protocol.GetSystemMessageError(systemText);
        if (error != null)
        {
            _logger.LogWarning("[WS] {Label} system message error: {Error}", _label, error);
        }
    }

    /// <summary>
    /// Ping 트리거 (Post-Connect Ping 패턴)
    /// </summary>
    private void SendPing()
    {
        if (_ws?.State != WebSocketState.Open || _disposed)
        {
            return;
        }

        var ping = _protocol.CreatePingMessage();
        if (ping == null)
        {
            return;
        }

        // The ping is fire-and-forget. The continuation observes and logs any fault so it does not
        // surface as an unobserved task exception.
        SendAsync(ping, _cts.Token)
            .ContinueWith(OnPingCompleted, TaskScheduler.Default);
    }

    /// <summary>
    /// 연결 해제 이벤트 발행
    /// </summary>
    private void RaiseDisconnected()
    {
        try
        {
            // A throwing handler is logged and swallowed, so the receive loop still exits normally
            // after raising the event.
            NotifyStatus(ConnectionState.Disconnected);
            OnDisconnected?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WS] {Label} OnDisconnected handler error", _label);
        }
    }

    /// <summary>
    /// 연결 상태 알림 (서비스별 ConnectionStatusNotifier가 주입되지 않으면 생략)
    /// </summary>
    private void NotifyStatus(ConnectionState state)
    {
        if (_statusNotifier == null || _serviceName == null) return;

        try
        {
            // Notifier failures are only logged at debug level, so status reporting can never
            // interrupt message handling.
            _statusNotifier.Notify(new ConnectionStatusInfo(state, _serviceName));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[WS] {Label} status notifier failed (ignored, never affect data)", _label);
        }
    }

    /// <summary>
    /// Dispose 검사
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException("[WS] LightweightWsClient");
        }
    }

    /// <summary>
    /// 자원 해제
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before cancelling so the receive loop condition and SendPing both see
        // the client as finished.
        _disposed = true;

        try
        {
            // Cancel can throw if the source is already disposed, and that case is ignored here.
            _cts.Cancel();
        }
        catch
        {
            // Suppress: Already cancelled or disposed
        }

        // The timer is stopped before the socket closes so no new ping starts against a closing
        // socket.
        _pingTimer?.Dispose();

        try
        {
            if (_ws?.State == WebSocketState.Open)
            {
                // This blocks until the close handshake finishes. It uses CancellationToken.None
                // because _cts is already cancelled.
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disposing", CancellationToken.None)
                   .GetAwaiter()
                   .GetResult();
            }
        }
        catch
        {
            // Suppress: Already closed
        }

        _ws?.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// Ping 타이머 콜백
    /// </summary>
    private void OnPingTimer(object? state)
    {
        SendPing();
    }

    /// <summary>
    /// Ping 태스크 예외 처리
    /// </summary>
    private void OnPingCompleted(Task task)
    {
        if (task.IsFaulted)
        {
            _logger.LogDebug(task.Exception, "[WS] {Label} ping task fault", _label);
        }
    }
}
