/*
 * Manages the lifecycle of a MEXC Spot user-data listenKey over signed REST calls: a POST obtains
 * it, a timer-driven PUT extends it, and a DELETE closes it. GetListenKey caches the key in
 * _currentListenKey and starts the keepalive timer, so later calls reuse the key without a network
 * round trip. The key, the timer and the disposed flag are shared between callers and timer
 * callbacks, and all reads and writes of them go through _lock. A failed keepalive clears the
 * cached key, so the next GetListenKey fetches a fresh one. CloseListenKey or Dispose stops the
 * timer and releases the key.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Mexc.Spot.UserData;

/// <summary>
/// Сервис для управления listenKey MEXC Spot User Data Stream.
/// Обеспечивает получение listenKey через REST API, периодический keepalive и закрытие при Dispose.
/// </summary>
public sealed class MexcSpotListenKeyService : IDisposable
{
    /// <summary>
    /// REST path for the listenKey endpoint; POST creates, PUT extends and DELETE closes a key on
    /// this same path.
    /// </summary>
    private const string ListenKeyPath = "/api/v3/userDataStream";
    
    private readonly HttpClient _httpClient;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<MexcSpotListenKeyService> _logger;
    private readonly IExchangeConfiguration _config;
    private readonly IServerTimeSynchronizer _timeSynchronizer;
    
    /// <summary>
    /// Periodic keepalive timer; it is null whenever no key is being kept alive, and it is replaced
    /// only under _lock.
    /// </summary>
    private Timer? _keepaliveTimer;
    /// <summary>
    /// Cached listenKey; null means the next GetListenKey call must request a new key from the
    /// exchange.
    /// </summary>
    private string? _currentListenKey;
    /// <summary>
    /// Guards _currentListenKey, _keepaliveTimer and _disposed, which are touched from callers and
    /// from timer threads.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed;

    /// <summary>
    /// Создаёт новый экземпляр сервиса управления listenKey.
    /// </summary>
    /// <param name="httpClient">HTTP-клиент с настроенным BaseAddress.</param>
    /// <param name="credentialStorage">Хранилище учётных данных.</param>
    /// <param name="logger">Логгер для записи событий.</param>
    /// <param name="configuration">Конфигурация биржи.</param>
    /// <param name="timeSynchronizer">Синхронизатор времени сервера.</param>
    public MexcSpotListenKeyService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<MexcSpotListenKeyService> logger,
        MexcExchangeConfiguration configuration,
        IServerTimeSynchronizer timeSynchronizer)
    {
        _httpClient = httpClient;
        _credentialStorage = credentialStorage;
        _logger = logger;
        _config = configuration;
        _timeSynchronizer = timeSynchronizer;
    }

    /// <summary>
    /// Формирует подпись и возвращает параметры запроса.
    /// </summary>
    /// <param name="secret">Секретный ключ.</param>
    /// <param name="extraParams">Дополнительные параметры запроса.</param>
    /// <returns>Строка параметров с подписью.</returns>
    private string BuildQueryString(string secret, string? extraParams = null)
    {
        // Each signed request gets a fresh timestamp from the server-time synchronizer, so a query
        // string built once cannot be reused later.
        var timestamp = _timeSynchronizer.GetTimestamp();
        
        string queryString;
        if (!string.IsNullOrEmpty(extraParams))
        {
            // With extraParams "listenKey=abc" and timestamp T, this yields
            // "listenKey=abc&timestamp=T" followed by the suffix from StringTable.
            queryString = $"{extraParams}&timestamp={timestamp}{StringTable.GetString167()}";
        }
        else
        {
            queryString = $"timestamp={timestamp}{StringTable.GetString167()}";
        }
        
        // The HMAC-SHA256 covers the whole string built so far, keyed by the secret, so the
        // signature must be appended last; adding any parameter after signing would invalidate it.
        var signature = HmacSignatureHelper.CreateHmacSha256(queryString, secret);
        return $"{queryString}&signature={signature}";
    }

    /// <summary>
    /// Получает listenKey для User Data Stream.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Listen key для подключения к User Data Stream.</returns>
    public async Task<string> GetListenKey(CancellationToken cancellationToken = default)
    {
        // Fast path: a cached key is returned without a request and without restarting the timer.
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(_currentListenKey))
            {
                return _currentListenKey;
            }
        }

        // The request runs outside the lock so that other callers and keepalive callbacks are not
        // blocked during network I/O.
        var listenKey = await RequestListenKey(cancellationToken).ConfigureAwait(false);
        
        lock (_lock)
        {
            // If Dispose ran while the request was in flight, the new key is not stored and no
            // timer is started.
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(MexcSpotListenKeyService));
            }
            _currentListenKey = listenKey;
            // The timer is (re)started only when a key has just been stored, so keepalives always
            // refer to the current key.
            StartKeepaliveTimer();
        }

        return listenKey;
    }

    /// <summary>
    /// Запрашивает listenKey с биржи.
    /// </summary>
    private async Task<string> RequestListenKey(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Requesting MEXC Spot listenKey...");
        
        // Credentials are looked up under a key taken from StringTable; the same lookup is
        // repeated for keepalive and close.
        var credentials = await _credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
        if (credentials is null)
        {
            throw new InvalidOperationException("No credentials configured");
        }

        var queryString = BuildQueryString(credentials.SecretKey);
        
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ListenKeyPath}?{queryString}");
        // The API key travels in a header, while the secret is used only to sign the query string.
        request.Headers.Add("X-MEXC-APIKEY", credentials.ApiKey);
        
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        
        // The body is read before the status check, so the error log and the exception can include
        // the exchange's message.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Failed to get MEXC listenKey: {StatusCode} {Content}", response.StatusCode, content);
            throw new HttpRequestException($"Failed to get listenKey: {response.StatusCode} {content}");
        }

        using var doc = JsonDocument.Parse(content);
        // GetProperty throws if the JSON has no "listenKey" field; a present but empty value is
        // rejected just below.
        var listenKey = doc.RootElement.GetProperty("listenKey").GetString();
        
        if (string.IsNullOrEmpty(listenKey))
        {
            throw new InvalidOperationException("Received empty listenKey from MEXC");
        }

        // Only the first 8 characters (or fewer, for a shorter key) are logged, followed by "...".
        _logger.LogInformation("Received MEXC Spot listenKey: {ListenKeyPrefix}", 
            listenKey[..Math.Min(8, listenKey.Length)] + "...");
        
        return listenKey;
    }

    /// <summary>
    /// Отправляет keepalive запрос для продления listenKey.
    /// </summary>
    private async Task SendKeepalive()
    {
        string? listenKey;
        // The key is copied under the lock so that the request below uses one consistent value
        // even if another thread clears it.
        lock (_lock)
        {
            listenKey = _currentListenKey;
        }

        if (string.IsNullOrEmpty(listenKey))
        {
            // The timer can keep firing after a failed keepalive has cleared the key; those ticks
            // end here without a request.
            return;
        }
        
        try
        {
            _logger.LogDebug("Sending MEXC listenKey keepalive...");

            var credentials = await _credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
            if (credentials is null)
            {
                _logger.LogWarning("No credentials available for keepalive");
                return;
            }

            var queryString = BuildQueryString(credentials.SecretKey, $"listenKey={listenKey}");
            
            using var request = new HttpRequestMessage(HttpMethod.Put, $"{ListenKeyPath}?{queryString}");
            request.Headers.Add("X-MEXC-APIKEY", credentials.ApiKey);
            
            // No cancellation token is passed here, because the timer callback has none to supply.
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            
            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug("MEXC listenKey keepalive sent successfully");
            }
            else
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                _logger.LogWarning("MEXC listenKey keepalive failed: {StatusCode} {Content}", 
                    response.StatusCode, content);
                
                // Если listenKey невалиден, сбрасываем его для получения нового
                lock (_lock)
                {
                    // Clearing the key makes the next GetListenKey request a new one; the old
                    // timer keeps running until StartKeepaliveTimer replaces it.
                    _currentListenKey = null;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, because the async void timer callback has no caller
            // that could observe them.
            _logger.LogError(ex, "Error sending MEXC listenKey keepalive");
        }
    }

    /// <summary>
    /// Закрывает текущий listenKey при удалении сервиса.
    /// </summary>
    public async Task CloseListenKey(CancellationToken cancellationToken = default)
    {
        string? listenKey;
        lock (_lock)
        {
            // The key is taken and cleared, and the timer stopped, before any network call, so
            // concurrent keepalives find nothing to extend.
            listenKey = _currentListenKey;
            _currentListenKey = null;
            StopKeepaliveTimer();
        }

        if (string.IsNullOrEmpty(listenKey))
        {
            return;
        }

        try
        {
            _logger.LogInformation("Closing MEXC listenKey...");

            var credentials = await _credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
            if (credentials is null)
            {
                // Without credentials the key cannot be closed remotely, but it has already been
                // dropped locally.
                return;
            }

            var queryString = BuildQueryString(credentials.SecretKey, $"listenKey={listenKey}");
            
            using var request = new HttpRequestMessage(HttpMethod.Delete, $"{ListenKeyPath}?{queryString}");
            request.Headers.Add("X-MEXC-APIKEY", credentials.ApiKey);
            
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("MEXC listenKey closed successfully");
            }
            else
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogWarning("Failed to close MEXC listenKey: {StatusCode} {Content}", 
                    response.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            // Close failures, including cancellation, are only logged, so Dispose and other
            // callers never see an exception from closing.
            _logger.LogError(ex, "Error closing MEXC listenKey");
        }
    }

    /// <summary>
    /// Запускает таймер keepalive.
    /// </summary>
    private void StartKeepaliveTimer()
    {
        // Stopping any existing timer first ensures at most one keepalive timer runs per service
        // instance.
        StopKeepaliveTimer();
        
        // The first tick waits one full interval, because the key was obtained just before the
        // timer starts.
        _keepaliveTimer = new Timer(KeepaliveCallback, null, _config.ListenKeyKeepaliveInterval, _config.ListenKeyKeepaliveInterval);
        _logger.LogDebug("MEXC listenKey keepalive timer started (interval: {IntervalMinutes} ms)", _config.ListenKeyKeepaliveInterval);
    }

    /// <summary>
    /// Останавливает таймер keepalive.
    /// </summary>
    private void StopKeepaliveTimer()
    {
        _keepaliveTimer?.Dispose();
        _keepaliveTimer = null;
    }

    /// <summary>
    /// Callback для таймера keepalive.
    /// </summary>
    private async void KeepaliveCallback(object? state)
    {
        // Timer callbacks cannot be awaited, so this runs fire-and-forget; SendKeepalive catches
        // its own request errors.
        await SendKeepalive().ConfigureAwait(false);
    }

    /// <summary>
    /// Освобождает ресурсы и закрывает listenKey.
    /// </summary>
    public void Dispose()
    {
        // Repeated Dispose calls return early here.
        if (_disposed)
        {
            return;
        }

        lock (_lock)
        {
            _disposed = true;
            StopKeepaliveTimer();

            // Fire-and-forget закрытие listenKey при Dispose
            if (!string.IsNullOrEmpty(_currentListenKey))
            {
                _ = CloseListenKey();
            }

            _currentListenKey = null;
        }
    }
}
