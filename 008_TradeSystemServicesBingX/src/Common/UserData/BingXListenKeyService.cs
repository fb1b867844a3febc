/*
 * Obtains, extends and closes a BingX user-data listen key through signed REST calls to one
 * endpoint: POST creates the key, PUT extends it and DELETE closes it. GetListenKey caches the key
 * under a lock and starts a timer that sends a PUT every 30 minutes. A 404 on that PUT clears the
 * cache, stops the timer and raises ListenKeyInvalidated so the private WebSocket client
 * reconnects with a fresh key. DiscardListenKey, CloseListenKey and Dispose clear the cached key
 * and stop the timer, so the next GetListenKey call creates a new key. Each request passes through
 * SendSigned, which reads the credentials, adds a timestamp and signs the query.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.BingX.Common.UserData;

/// <summary>
/// Управление listenKey для приватных стримов BingX Perpetual (авторизованный POST без тела).
/// Ключ продлевается по таймеру каждые 30 минут.
/// </summary>
public sealed class BingXListenKeyService : IDisposable
{
    /// <summary>
    /// Used as both the first delay and the period, so a key created at minute 0 is extended at
    /// minutes 30, 60, 90 and so on.
    /// </summary>
    private static readonly TimeSpan KeepaliveInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The same path serves create, keepalive and close; only the HTTP method and the listenKey
    /// parameter differ.
    /// </summary>
    private const string Endpoint = "/openApi/user/auth/userDataStream";

    private readonly HttpClient _httpClient;
    private readonly ICredentialStorage _credentialStorage;
    private readonly IServerTimeSynchronizer _timeSynchronizer;
    private readonly ILogger<BingXListenKeyService> _logger;
    /// <summary>
    /// Used only in log messages, to tell instances apart.
    /// </summary>
    private readonly string _label;

    /// <summary>
    /// Guards _listenKey, _keepAliveTimer and _disposed; the HTTP calls run outside it, because a
    /// lock cannot be held across an await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Non-null only while a key is cached; every path that clears the key also stops the timer.
    /// </summary>
    private Timer? _keepAliveTimer;
    private string? _listenKey;
    private bool _disposed;

    /// <summary>
    /// Событие: ключ устарел (сервер дал NotFound) — приватный
    /// WebSocket-клиент должен запросить новый ключ и переподключиться.
    /// </summary>
    public event Action? ListenKeyInvalidated;

    public BingXListenKeyService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        IServerTimeSynchronizer timeSynchronizer,
        ILogger<BingXListenKeyService> logger,
        string label)
    {
        _httpClient = httpClient;
        _credentialStorage = credentialStorage;
        _timeSynchronizer = timeSynchronizer;
        _logger = logger;
        _label = label;
    }

    /// <summary>Возвращает текущий listenKey или создаёт новый (с запуском авто-keepalive).</summary>
    public async Task<string> GetListenKey(CancellationToken cancellationToken = default)
    {
        // Fast path: a cached key is returned without any network call.
        lock (_sync)
        {
            if (!string.IsNullOrEmpty(_listenKey))
                return _listenKey;
        }

        // Runs outside the lock. HTTP, credential and parse failures propagate to the caller, and
        // nothing is cached.
        var created = await CreateListenKey(cancellationToken);

        lock (_sync)
        {
            // If Dispose ran while the POST was in flight, the new key is not cached and the
            // caller gets ObjectDisposedException.
            if (_disposed)
                throw new ObjectDisposedException(nameof(BingXListenKeyService));

            _listenKey = created;
            // StartKeepaliveTimer first disposes any existing timer, so at most one keepalive
            // timer exists at a time.
            StartKeepaliveTimer();
        }

        return created;
    }

    /// <summary>Сбрасывает кэшированный listenKey без удаления на сервере.</summary>
    public void DiscardListenKey()
    {
        lock (_sync)
        {
            // With the cache empty and the timer stopped, the old key is no longer extended, and
            // the next GetListenKey call sends a POST for a new key.
            _listenKey = null;
            StopKeepaliveTimer();
        }
    }

    /// <summary>
    /// Проверка ключа перед новым подключением: PUT на listenKey перед соединением
    /// с приватным WebSocket. Ошибки не пробрасываются.
    /// </summary>
    public Task ValidateListenKeyNow() => SendKeepalive();

    private async Task<string> CreateListenKey(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[Service] [BingX] [{Label}] [UserData] Создание listenKey", _label);

        // With null parameters, the query holds only timestamp and signature.
        using var response = await SendSigned(HttpMethod.Post, parameters: null, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("[Service] [BingX] [{Label}] [UserData] Ошибка создания listenKey: {StatusCode} {Response}", _label, response.StatusCode, content);
            throw new HttpRequestException($"BingX: не удалось создать listenKey: {response.StatusCode} - {content}");
        }

        // Malformed JSON makes JsonDocument.Parse throw, and that exception reaches the caller of
        // GetListenKey.
        var key = ParseListenKey(content);
        if (string.IsNullOrEmpty(key))
            throw new InvalidOperationException($"BingX: в ответе на создание listenKey нет ключа: {content}");

        // Only the first 8 characters are logged; a key shorter than 8 characters is logged in
        // full.
        _logger.LogInformation("[Service] [BingX] [{Label}] [UserData] listenKey создан: {Prefix}...", _label, key[..Math.Min(8, key.Length)]);
        return key;
    }

    /// <summary>
    /// Accepts the key at the top level or inside a "data" object. For example, {"listenKey":"k1"}
    /// and {"code":0,"data":{"listenKey":"k1"}} both return "k1", and any other shape returns null.
    /// </summary>
    private static string? ParseListenKey(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.TryGetProperty("listenKey", out var direct))
            return direct.GetString();

        if (root.TryGetProperty("data", out var data) &&
            data.ValueKind == JsonValueKind.Object &&
            data.TryGetProperty("listenKey", out var nested))
            return nested.GetString();

        return null;
    }

    private async Task SendKeepalive()
    {
        string? key;
        lock (_sync)
        {
            // This is a snapshot. The PUT targets this value even if the cache is replaced while
            // the request is in flight.
            key = _listenKey;
        }
        if (string.IsNullOrEmpty(key))
            return;

        try
        {
            var parameters = new Dictionary<string, string> { ["listenKey"] = key };
            // CancellationToken.None is used because the timer callback has no token to pass.
            using var response = await SendSigned(HttpMethod.Put, parameters, CancellationToken.None);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("[Service] [BingX] [{Label}] [UserData] listenKey продлён", _label);
                return;
            }

            var content = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("[Service] [BingX] [{Label}] [UserData] Ошибка keepalive listenKey: {StatusCode} {Response}",
                _label, response.StatusCode, content);

            // 404 — ключ уже не существует: сбрасываем и просим приватный клиент переподключиться.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("[Service] [BingX] [{Label}] [UserData] listenKey истёк — требуется пересоздание стрима", _label);
                lock (_sync)
                {
                    // The cache is cleared before the event is raised, so a handler that calls
                    // GetListenKey gets a newly created key rather than the expired one.
                    _listenKey = null;
                    StopKeepaliveTimer();
                }
                ListenKeyInvalidated?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Every exception is swallowed here, including missing credentials. The timer callback
            // and ValidateListenKeyNow therefore never observe a fault.
            _logger.LogError(ex, "[Service] [BingX] [{Label}] [UserData] Ошибка при keepalive listenKey", _label);
        }
    }

    /// <summary>Закрывает listenKey на сервере.</summary>
    public async Task CloseListenKey(CancellationToken cancellationToken = default)
    {
        string? key;
        lock (_sync)
        {
            // The key is read and cleared in one locked step, so concurrent callers send at most
            // one DELETE for the same key.
            key = _listenKey;
            _listenKey = null;
            StopKeepaliveTimer();
        }

        if (string.IsNullOrEmpty(key))
            return;

        try
        {
            var parameters = new Dictionary<string, string> { ["listenKey"] = key };
            using var response = await SendSigned(HttpMethod.Delete, parameters, cancellationToken);
            // Any status code, success or not, is only logged; the key is already gone from the
            // cache.
            _logger.LogInformation("[Service] [BingX] [{Label}] [UserData] listenKey закрыт: {StatusCode}", _label, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [{Label}] [UserData] Ошибка при закрытии listenKey", _label);
        }
    }

    /// <summary>Подписанный запрос к /openApi/user/auth/userDataStream (авторизованные эндпоинты).</summary>
    private async Task<HttpResponseMessage> SendSigned(
        HttpMethod method,
        IReadOnlyDictionary<string, string>? parameters,
        CancellationToken cancellationToken)
    {
        // Credentials are read on every request, so updated keys apply without recreating the
        // service. If they are missing or invalid, create throws, while keepalive and close only
        // log.
        var credentials = await _credentialStorage.Get("BingX");
        if (credentials is null || !credentials.IsValid)
            throw new InvalidOperationException("BingX credentials не найдены или невалидны");

        // The parameters are copied so that the timestamp is not written into the caller's
        // dictionary.
        var all = parameters != null ? new Dictionary<string, string>(parameters) : new Dictionary<string, string>();
        // The timestamp is shifted by the synchronizer's server offset before signing.
        all["timestamp"] = BingXSignatureHelper.GetTimestamp(_timeSynchronizer.OffsetMs);

        var canonical = BingXSignatureHelper.BuildCanonical(all);
        var signature = BingXSignatureHelper.CreateSignature(canonical, credentials.SecretKey);
        // The signature covers exactly the canonical string placed in the URL, so the sent query
        // and the signed data match.
        var url = $"{Endpoint}?{canonical}&signature={signature}";

        using var request = new HttpRequestMessage(method, url);
        request.Headers.Add("X-BX-APIKEY", credentials.ApiKey);

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private void StartKeepaliveTimer()
    {
        StopKeepaliveTimer();
        // The async lambda becomes a fire-and-forget callback. This is acceptable only because
        // SendKeepalive catches all of its own exceptions.
        _keepAliveTimer = new Timer(
            async _ => await SendKeepalive(),
            null,
            KeepaliveInterval,
            KeepaliveInterval);
    }

    private void StopKeepaliveTimer()
    {
        // Disposing the timer stops future callbacks; a callback that is already running still
        // finishes.
        _keepAliveTimer?.Dispose();
        _keepAliveTimer = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        lock (_sync)
        {
            _disposed = true;
            StopKeepaliveTimer();
            // CloseListenKey re-enters _sync on the same thread, and its DELETE is not awaited, so
            // Dispose returns without waiting for the server.
            if (!string.IsNullOrEmpty(_listenKey))
                _ = CloseListenKey();
            _listenKey = null;
        }
    }
}
