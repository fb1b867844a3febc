/*
 * Keeps one private WebSocket to MEXC spot and delivers its pushes to callbacks registered by
 * channel name. Connecting fetches a listenKey, opens the socket with that key in the query, sends
 * one SUBSCRIPTION for the orders, deals and account channels, and then pings every 15 seconds. A
 * single background dispatcher reads frames and rebuilds whole messages. It parses binary messages
 * as a protobuf wrapper, turns the body into JSON, appends symbol and sendTime, and calls the
 * callbacks stored under the wrapper's channel string. The socket, the subscriber map and the
 * connection flags are shared under one lock, and _isReconnecting lets only one connect attempt
 * run at a time. Each change between connected and disconnected is reported to the status
 * notifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Services.Mexc.Proto;

namespace TradeSystem.Services.Mexc.Spot.UserData;

/// <summary>
/// WebSocket клиент приватного потока данных MEXC Spot.
/// Поддерживает автоматическую авторизацию и рассылку protobuf-сообщений подписчикам.
/// </summary>
public sealed class MexcSpotPrivateWebSocketClient : IDisposable
{
    #region Константы

    /// <summary>Интервал между попытками переподключения.</summary>
    private const int ReconnectDelaySeconds = 3;

    /// <summary>Интервал отправки PING-сообщений.</summary>
    private const int PingIntervalSeconds = 15;

    #endregion

    #region Каналы

    /// <summary>
    /// Канал обновлений ордеров spot.
    /// </summary>
    public const string OrdersChannel  = "spot@private.orders.v3.api.pb";
    /// <summary>
    /// Канал сделок spot.
    /// </summary>
    public const string DealsChannel   = "spot@private.deals.v3.api.pb";
    /// <summary>
    /// Канал изменений баланса аккаунта spot.
    /// </summary>
    public const string AccountChannel = "spot@private.account.v3.api.pb";

    #endregion

    #region Поля

    /// <summary>Клиент для работы с listenKey.</summary>
    private readonly MexcSpotListenKeyService _listenKeyService;

    /// <summary>URL WebSocket-потока с listenKey.</summary>
    private readonly string _wsUrl;

    /// <summary>Нотификатор статусов соединений.</summary>
    private readonly IConnectionStatusNotifier _statusNotifier;

    /// <summary>Логгер.</summary>
    private readonly ILogger<MexcSpotPrivateWebSocketClient> _logger;

    /// <summary>Источник токена для управления жизненным циклом.</summary>
    private readonly CancellationTokenSource _cts;

    /// <summary>WebSocket соединение.</summary>
    private ClientWebSocket? _ws;

    /// <summary>Таймер PING.</summary>
    private Timer? _pingTimer;

    /// <summary>Флаг переподключения.</summary>
    private volatile bool _isReconnecting;

    /// <summary>Флаг активной работы диспетчера.</summary>
    private volatile bool _isProcessing;

    /// <summary>Флаг освобождения.</summary>
    private volatile bool _disposed;

    /// <summary>Флаг соединения.</summary>
    private volatile bool _isConnected;

    #endregion

    #region Свойства

    /// <inheritdoc/>
    public bool IsConnected => _isConnected;

    #endregion

    /// <summary>
    /// Создаёт новый экземпляр <see cref="MexcSpotPrivateWebSocketClient"/>.
    /// </summary>
    public MexcSpotPrivateWebSocketClient(
        MexcSpotListenKeyService listenKeyService,
        string wsUrl,
        IConnectionStatusNotifier statusNotifier,
        ILogger<MexcSpotPrivateWebSocketClient> logger)
    {
        // The constructor does no network work; the first Subscribe call opens the connection and
        // starts the dispatcher.
        _listenKeyService = listenKeyService;
        _wsUrl           = wsUrl;
        _statusNotifier  = statusNotifier;
        _logger          = logger;
        // This one token is passed to the listenKey request, the connect, every receive and send,
        // and the dispatcher loop. It is cancelled only in Dispose, which ends all of them.
        _cts             = new CancellationTokenSource();
        
        _logger.LogInformation("[MexcPrivateWS] Создание клиента для WsUrl={WsUrl}", _wsUrl);
    }

    // ── Подписка ──────────────────────────────────────────────────────────────

    /// <summary>Объект синхронизации подписчиков и состояния соединения.</summary>
    private readonly object _subscribersLock = new();
    
    /// <summary>
    /// Keys must equal the Channel string carried in each protobuf wrapper, because
    /// BroadcastToChannel looks callbacks up by that value.
    /// </summary>
    private readonly Dictionary<string, List<Action<string>>> _subscribers = new();

    /// <inheritdoc/>
    public void Subscribe(string channel, Action<string> onMessage)
    {
        lock (_subscribersLock)
        {
            // The first subscriber to a channel creates its list. Adding the same delegate twice
            // stores it twice, so it is called twice for each message.
            if (!_subscribers.TryGetValue(channel, out var list))
            {
                list = [];
                _subscribers[channel] = list;
            }
            list.Add(onMessage);
        }

        // Both calls do nothing when a connection is open or being set up and the dispatcher is
        // already running. A local subscription never changes what is requested from the server,
        // which is always the same three channels.
        EnsureConnection();
        StartProcessing();
    }

    /// <inheritdoc/>
    public void Unsubscribe(string channel, Action<string> onMessage)
    {
        lock (_subscribersLock)
        {
            if (_subscribers.TryGetValue(channel, out var list))
            {
                // List.Remove drops one occurrence. Removing the key once the list is empty lets
                // BroadcastToChannel return early, but the socket and the dispatcher keep running.
                list.Remove(onMessage);
                if (list.Count == 0)
                    _subscribers.Remove(channel);
            }
        }
    }

    /// <summary>
    /// Инициирует соединение с потоком если оно ещё не активно.
    /// Если клиент уже переподключается — запрос игнорируется.
    /// </summary>
    private void EnsureConnection()
    {
        bool shouldConnect;
        
        lock (_subscribersLock)
        {
            // The check and the setting of the flag happen under one lock, so Subscribe calls
            // running at the same time start at most one ConnectAsync.
            shouldConnect = !_isReconnecting && (_ws == null || _ws.State != WebSocketState.Open);
            if (shouldConnect) _isReconnecting = true;
        }

        if (!shouldConnect) return;

        // ConnectAsync runs on the thread pool, so Subscribe returns before the socket is open.
        Task.Run(ConnectAsync);
    }

    /// <summary>
    /// Устанавливает WebSocket-соединение, отправляет подписку и запускает таймер PING.
    /// </summary>
    private async Task ConnectAsync()
    {
        try
        {
            string listenKey;
            
            try
            {
                // If the listenKey request fails, the flag is cleared and there is no retry here.
                // Instead, the dispatcher loop sees no open socket and calls ScheduleReconnect,
                // which tries again after 3 seconds.
                listenKey = await _listenKeyService.GetListenKey(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось получить listenKey — повтор через {Sec}с");
                lock (_subscribersLock) _isReconnecting = false;
                
                return;
            }

            // The key goes in as a query parameter: a base URL without '?' gets "?listenKey=K",
            // and a base that already has "?a=1" gets "&listenKey=K".
            var url = _wsUrl.Contains('?')
                ? $"{_wsUrl}&listenKey={listenKey}"
                : $"{_wsUrl}?listenKey={listenKey}";

            // Only the base URL is logged, so the listenKey never appears in the log.
            _logger.LogInformation("Подключение к приватному потоку MEXC: {Url}", _wsUrl);

            var ws = new ClientWebSocket();
            
            try
            {
                await ws.ConnectAsync(new Uri(url), _cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed socket is disposed and _ws keeps its previous value, so the dispatcher
                // still finds no open socket and schedules the next try.
                ws.Dispose();
                
                _logger.LogError(ex, "Ошибка подключения к WebSocket: {Url}", _wsUrl);
                
                lock (_subscribersLock) _isReconnecting = false;
                return;
            }

            // The new socket replaces the old one under the lock, so Dispatch and SendSync see
            // either the old socket or the new one. Clearing _isReconnecting before the
            // subscription is sent lets the ForceReconnect calls below go ahead.
            lock (_subscribersLock)
            {
                _ws?.Dispose();
                _ws              = ws;
                _isConnected     = true;
                _isReconnecting  = false;
            }
            
            _statusNotifier.Notify(new ConnectionStatusInfo(
                ConnectionState.Connected, Exchanges.MexcSpot));
            
            _logger.LogInformation("WebSocket соединение установлено, состояние={State}", ws.State);

            try
            {
                // This serializes as {"method":"SUBSCRIPTION","params":[orders, deals, account]};
                // the @ prefix is needed because params is a C# keyword.
                var subscribeMessage = JsonSerializer.Serialize(new
                {
                    method = "SUBSCRIPTION",
                    @params = new[] { OrdersChannel, DealsChannel, AccountChannel },
                });

                _logger.LogInformation("Отправка сообщения SUBSCRIPTION: {Message}", subscribeMessage);

                // SendSync reads _ws, which now holds this socket, and blocks until the send
                // completes or fails.
                var sendResult = SendSync(subscribeMessage);
                if (!sendResult)
                {
                    _logger.LogWarning("Не удалось отправить сообщение подписки, повтор через 3с");
                    ForceReconnect();
                    return;
                }

                // The ping timer starts only after the subscription has been sent, and each
                // successful connect replaces the previous timer.
                StartPingTimer();
                _logger.LogInformation("Подписка отправлена, таймер PING запущен");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при отправке сообщения подписки");
                ForceReconnect();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Непредвиденная ошибка при подключении к приватному потоку");
            // Clearing the flag lets ScheduleReconnect or EnsureConnection start later attempts
            // after an unexpected error.
            lock (_subscribersLock) _isReconnecting = false;
        }
    }

    /// <summary>
    /// Запускает фоновый диспетчер если он не запущен.
    /// </summary>
    private void StartProcessing()
    {
        lock (_subscribersLock)
        {
            // _isProcessing is never cleared, so only one dispatcher ever runs per instance, and
            // after it exits on cancellation a later Subscribe call does not start it again.
            if (_isProcessing) return;
            _isProcessing = true;
        }

        // Dispatch blocks a pool thread for its whole life. The token only stops it from starting
        // if cancellation has already happened.
        Task.Run(Dispatch, _cts.Token);
    }

    /// <summary>
    /// Фоновый диспетчер: читает входящие сообщения в буфер
    /// и рассылает их подписчикам соответствующего канала.
    /// </summary>
    private void Dispatch()
    {
        _logger.LogInformation("Диспетчер запущен для канала приватного потока");

        // The 64 KiB buffer is reused for every frame. A message longer than one frame is built up
        // in msgStream until EndOfMessage.
        var buffer = new byte[65536];

        while (!_disposed && !_cts.IsCancellationRequested)
        {
            ClientWebSocket? ws;
            
            lock (_subscribersLock) ws = _ws;

            // When there is no open socket, the loop waits 200 ms and calls ScheduleReconnect.
            // That call sleeps 3 more seconds on this thread when it starts an attempt, or returns
            // at once if an attempt is already running.
            if (ws == null || ws.State != WebSocketState.Open)
            {
                Thread.Sleep(200);
                ScheduleReconnect();
                continue;
            }

            try
            {
                using var msgStream = new MemoryStream();
                WebSocketReceiveResult? result = null;
                var closed = false;

                do
                {
                    try
                    {
                        // A new linked source for each receive adds a 60-second limit. The
                        // exception filters tell shutdown apart from timeout: cancellation of the
                        // shared token returns, and a timeout becomes a WebSocketException handled
                        // by the outer catch.
                        using var receiveCts = CancellationTokenSource
                            .CreateLinkedTokenSource(_cts.Token);
                        receiveCts.CancelAfter(TimeSpan.FromSeconds(60));
                        result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), receiveCts.Token)
                            .GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("ReceiveAsync таймаут — соединение неактивно, переподключение");
                        throw new WebSocketException("Receive timeout");
                    }

                    // On a Close frame, any partly received data is dropped, a reconnect is
                    // scheduled, and the closed flag sends the loop back to the top without
                    // processing anything.
                    if (result == null || result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning("WebSocket закрыт сервером — переподключение");
                        ScheduleReconnect();
                        closed = true;
                        break;
                    }

                    // Only result.Count bytes are valid in the buffer, so just that many are
                    // appended.
                    msgStream.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (closed)
                    continue;

                var payload = msgStream.ToArray();

                // Binary messages go to the protobuf path. Text messages are only logged, cut to
                // 400 characters, and are never passed to subscribers.
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // MEXC присылает protobuf как бинарные сообщения
                    ProcessProtobufMessage(payload);
                }
                else
                {
                    // Логируем текстовые сообщения (подтверждения подписки, ошибки)
                    var text = Encoding.UTF8.GetString(payload);
                    _logger.LogInformation("Текстовое сообщение: {Text}", 
                        text.Length > 400 ? text[..400] : text);
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // The socket is marked disconnected and the notifier is told only if it was
                // connected before. Because _isConnected is already false, the ScheduleReconnect
                // call after the 3-second wait sends no second Disconnected notice.
                if (!_disposed && !_cts.IsCancellationRequested)
                {
                    _logger.LogWarning(ex,
                        "Ошибка в рабочем цикле — переподключение через {Sec}с");

                    bool wasConnected;
                    lock (_subscribersLock) { wasConnected = _isConnected; _isConnected = false; }
                    if (wasConnected)
                        _statusNotifier.Notify(new ConnectionStatusInfo(
                            ConnectionState.Disconnected, Exchanges.MexcSpot));
                    Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
                    ScheduleReconnect();
                }
            }
        }
    }

    /// <summary>
    /// Обрабатывает protobuf-сообщение от MEXC.
    /// </summary>
    private void ProcessProtobufMessage(byte[] data)
    {
        try
        {
            // ParseFrom throws InvalidProtocolBufferException on malformed bytes; the catch below
            // logs the size and the message is dropped.
            var wrapper = PushDataV3ApiWrapper.Parser.ParseFrom(data);
            
            var channel = wrapper.Channel;
            // A wrapper without a channel cannot be routed, so it is dropped.
            if (string.IsNullOrEmpty(channel))
                return;

            // Конвертируем protobuf в JSON для совместимости
            var formatter = JsonFormatter.Default;
            string jsonBody;

            // Only orders, deals and account bodies are passed on. Routing uses wrapper.Channel,
            // not the body kind, so the callback for a given channel sees whatever supported body
            // came with that channel name.
            switch (wrapper.BodyCase)
            {
                case PushDataV3ApiWrapper.BodyOneofCase.PrivateOrders:
                    jsonBody = formatter.Format(wrapper.PrivateOrders);
                    break;
                    
                case PushDataV3ApiWrapper.BodyOneofCase.PrivateDeals:
                    jsonBody = formatter.Format(wrapper.PrivateDeals);
                    break;
                    
                case PushDataV3ApiWrapper.BodyOneofCase.PrivateAccount:
                    jsonBody = formatter.Format(wrapper.PrivateAccount);
                    break;
                    
                default:
                    _logger.LogDebug("Неизвестный тип сообщения: {BodyCase}, канал: {Channel}", 
                        wrapper.BodyCase, channel);
                    return;
            }

            // Добавляем поля symbol и sendTime в JSON для совместимости с существующим кодом
            var finalJson = AddChannelToJson(jsonBody, wrapper);
            
            // Callbacks run on the dispatcher thread before the next frame is read, so a slow
            // subscriber holds up receiving.
            BroadcastToChannel(channel, finalJson);
        }
        catch (InvalidProtocolBufferException ex)
        {
            _logger.LogWarning(ex, "Ошибка парсинга protobuf сообщения, размер: {Size} байт", data.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка обработки protobuf сообщения");
        }
    }

    /// <summary>
    /// Добавляет поля symbol и sendTime в JSON для совместимости с существующим кодом обработки.
    /// </summary>
    private static string AddChannelToJson(string jsonBody, PushDataV3ApiWrapper wrapper)
    {
        // If the wrapper has no symbol, the body is returned unchanged and sendTime is not added
        // either.
        if (string.IsNullOrEmpty(wrapper.Symbol))
            return jsonBody;

        if (jsonBody.EndsWith("}"))
        {
            var symbol = wrapper.Symbol;
            var createTime = wrapper.CreateTime;

            // Запятая нужна только если объект не пустой
            var separator = jsonBody.Length > 2 ? "," : string.Empty;
            
            // Поля symbol и sendTime из обёртки
            var extraFields = $"{separator}\"symbol\":\"{symbol}\",\"sendTime\":{createTime}";
            
            // Удаляем последнюю скобку и добавляем новые поля
            var limited = jsonBody.Substring(0, jsonBody.Length - 1);
            return limited + extraFields + "}";
        }
        
        return jsonBody;
    }

    /// <summary>
    /// Рассылает сообщение подписчикам канала.
    /// </summary>
    private void BroadcastToChannel(string channel, string message)
    {
        List<Action<string>> subscribers;
        
        lock (_subscribersLock)
        {
            if (!_subscribers.TryGetValue(channel, out var list)) return;
            // The list is copied under the lock and the callbacks are called outside it, so a
            // callback can Subscribe or Unsubscribe without changing the list being looped over.
            subscribers = [.. list];
        }

        foreach (var callback in subscribers)
        {
            try
            {
                // An exception thrown by one callback is logged and the rest still receive the
                // message.
                callback(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка в подписчике канала {Channel}", channel);
            }
        }
    }

    /// <summary>
    /// Планирует переподключение с задержкой.
    /// </summary>
    private void ScheduleReconnect()
    {
        bool shouldReconnect;
        var wasConnected = false;
        
        lock (_subscribersLock)
        {
            // A reconnect starts only if no attempt is running, the client is not shut down and
            // the socket is missing or not Open. The previous connected state is read only when
            // the reconnect goes ahead.
            shouldReconnect = !_isReconnecting && !_disposed && !_cts.IsCancellationRequested
                              && (_ws == null || _ws.State != WebSocketState.Open);
            if (shouldReconnect)
            {
                wasConnected    = _isConnected;
                _isReconnecting = true;
                _isConnected    = false;
            }
        }

        if (wasConnected)
            _statusNotifier.Notify(new ConnectionStatusInfo(
                ConnectionState.Disconnected, Exchanges.MexcSpot));

        if (!shouldReconnect) return;

        // The 3-second delay blocks the calling thread, which is usually the dispatcher. Meanwhile
        // _isReconnecting stays true, so other callers skip their attempts.
        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ReconnectDelaySeconds));
        Task.Run(ConnectAsync);
    }

    /// <summary>
    /// Принудительный сброс и повторное подключение.
    /// </summary>
    public void ForceReconnect()
    {
        bool wasConnected;
        lock (_subscribersLock)
        {
            // The check is under the lock, so a ForceReconnect that overlaps a running attempt or
            // comes after Dispose does nothing.
            if (_disposed)
                return;
            
            if (_isReconnecting)
            {
                _logger.LogInformation("Переподключение уже выполняется, пропускаем запрос");
                return;
            }
            
            _logger.LogInformation("Принудительная инициация переподключения");
            wasConnected = _isConnected;
            _isConnected = false;
            _isReconnecting = true;
        }

        if (wasConnected)
            _statusNotifier.Notify(new ConnectionStatusInfo(
                ConnectionState.Disconnected, Exchanges.MexcSpot));

        try
        {
            // Aborting makes a pending ReceiveAsync in Dispatch fail. The dispatcher then waits
            // and calls ScheduleReconnect, which returns while this attempt is running. The
            // aborted socket is disposed when ConnectAsync swaps in the new one.
            _ws?.Abort();
        }
        catch 
        { 
            // ignored 
        }

        Task.Run(ConnectAsync);
    }

    /// <summary>
    /// Запускает таймер PING.
    /// </summary>
    private void StartPingTimer()
    {
        _pingTimer?.Dispose();
        // The first ping is sent 15 seconds after the subscription, then one every 15 seconds on a
        // timer thread. The timer is not stopped on disconnect, so while the socket is not open
        // SendSync just returns false.
        _pingTimer = new Timer(SendPing, null,
            TimeSpan.FromSeconds(PingIntervalSeconds),
            TimeSpan.FromSeconds(PingIntervalSeconds));
    }

    /// <summary>
    /// Синхронная отправка сообщения.
    /// </summary>
    private bool SendSync(string message)
    {
        ClientWebSocket? ws;
        
        // The socket is read under the lock but the blocking send runs outside it, so a slow send
        // does not hold up subscribers or the dispatcher.
        lock (_subscribersLock) ws = _ws;

        if (ws == null || ws.State != WebSocketState.Open)
        {
            _logger.LogWarning("SendSync: WebSocket недоступен (State={State}), сообщение: {Message}",
                ws?.State.ToString() ?? "null",
                message.Length > 80 ? message[..80] : message);
            return false;
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            ws.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                _cts.Token)
              .GetAwaiter().GetResult();
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при отправке WebSocket сообщения");
            return false;
        }
    }

    /// <summary>
    /// Отправляет PING-сообщение.
    /// </summary>
    private void SendPing(object? state)
    {
        // Any reply that arrives as a text frame is logged by Dispatch; nothing here waits for or
        // checks a reply.
        var result = SendSync("{\"method\":\"PING\"}");
        _logger.LogInformation("PING отправлен: {Result}", result);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Later Dispose calls return at once, and the flag also ends the dispatcher loop and
        // blocks ForceReconnect.
        if (_disposed) return;
        _disposed = true;

        // Pings stop first, then cancelling the token stops the dispatcher and any pending receive
        // or send, and only then is the socket disposed under the lock. Registered subscribers are
        // left in the map.
        _pingTimer?.Dispose();
        _cts.Cancel();
        _cts.Dispose();
        
        lock (_subscribersLock)
        {
            _ws?.Dispose();
            _ws = null;
        }

        _logger.LogInformation("MexcSpotPrivateWebSocketClient освобождён");
    }
}
