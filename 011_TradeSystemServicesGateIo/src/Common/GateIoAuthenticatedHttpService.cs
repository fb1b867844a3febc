/*
 * Sends signed Gate.io v4 REST requests and returns the response body parsed as JSON. Each public
 * verb method funnels into SendAsync, which checks the credentials and retries a GET once on a DNS
 * failure. SendOnceAsync builds the query, signs the method, prefixed path, query, body and a
 * server-time-adjusted timestamp, and sends the KEY, Timestamp and SIGN headers. A non-success
 * status goes to BuildApiException, which reads label and message from the body to choose the
 * exception type and the log level.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Подписанный HTTP-клиент Gate.io (v4): <c>KEY</c>/<c>Timestamp</c>/<c>SIGN</c> по алгоритму
/// <see cref="GateIoSignatureHelper.SignRest"/>, метка времени — через <see cref="IServerTimeSynchronizer"/>.
/// Non-2xx ответ превращается в <see cref="GateIoApiException"/> с label/message из тела.
/// </summary>
public sealed class GateIoAuthenticatedHttpService
{
    /// <summary>
    /// Prepended to every path for both the request URL and the signature, so callers pass paths
    /// without it.
    /// </summary>
    private const string ApiPrefix = "/api/v4";

    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private readonly IServerTimeSynchronizer _timeSynchronizer;

    public GateIoAuthenticatedHttpService(HttpClient httpClient, ILogger logger,
        IServerTimeSynchronizer timeSynchronizer)
    {
        _httpClient = httpClient;
        _logger = logger;
        _timeSynchronizer = timeSynchronizer;
    }

    /// <summary>
    /// The returned JsonDocument belongs to the caller, who must dispose it.
    /// </summary>
    public Task<JsonDocument> GetAsync(string path, IReadOnlyDictionary<string, string>? query,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, path, query, null, credentials, cancellationToken);

    public Task<JsonDocument> PostAsync(string path, IReadOnlyDictionary<string, string>? query, string? jsonBody,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, path, query, jsonBody, credentials, cancellationToken);

    public Task<JsonDocument> PutAsync(string path, IReadOnlyDictionary<string, string>? query, string? jsonBody,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, path, query, jsonBody, credentials, cancellationToken);

    public Task<JsonDocument> PatchAsync(string path, IReadOnlyDictionary<string, string>? query, string? jsonBody,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, path, query, jsonBody, credentials, cancellationToken);

    public Task<JsonDocument> DeleteAsync(string path, IReadOnlyDictionary<string, string>? query,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, path, query, null, credentials, cancellationToken);

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query,
        string? body, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Invalid credentials fail with InvalidOperationException before any network call is made.
        if (!credentials.IsValid)
        {
            throw new InvalidOperationException("GateIo: невалидные учётные данные (пустой ключ/секрет).");
        }

        try
        {
            // Only a GET is retried, and only once, when the inner socket error is a
            // name-resolution failure. Every other error, and any failure of a writing method,
            // propagates unchanged.
            return await SendOnceAsync(method, path, query, body, credentials, cancellationToken);
        }
        catch (HttpRequestException ex) when (method == HttpMethod.Get && IsDnsFailure(ex))
        {
            // Транзиентный DNS-сбой (getaddrinfo): короткая пауза и одна повторная попытка.
            _logger.LogWarning("[Service] [GateIo] DNS-сбой на GET {Path} ({Message}) — повтор через 500 мс", path, ex.Message);
            // The delay honors cancellation. The second attempt is signed again with a fresh
            // timestamp, and its failure is not caught.
            await Task.Delay(500, cancellationToken);
            return await SendOnceAsync(method, path, query, body, credentials, cancellationToken);
        }
    }

    /// <summary>
    /// A DNS failure is recognized only through the inner SocketException codes HostNotFound,
    /// TryAgain and NoData.
    /// </summary>
    private static bool IsDnsFailure(HttpRequestException ex) =>
        ex.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData };

    private async Task<JsonDocument> SendOnceAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query,
        string? body, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        // Подписываются полный путь (с префиксом /api/v4) и query-строка без '?'.
        var signPath = ApiPrefix + path;
        var signQuery = BuildQuery(query);
        // For example, path "/spot/orders" with query currency_pair=BTC_USDT gives signPath
        // "/api/v4/spot/orders" and url "/api/v4/spot/orders?currency_pair=BTC_USDT". The same
        // query string is both signed and sent, so the two cannot differ.
        var url = signQuery.Length > 0 ? signPath + "?" + signQuery : signPath;

        // В подпись включаем тело ровно то, что уйдёт в передачу; GET/DELETE без тела — пустая строка.
        var bodyForSign = body ?? string.Empty;
        // The timestamp is computed from the synchronizer's OffsetMs, and that one value is both
        // signed and sent in the Timestamp header.
        var timestampSeconds = GateIoSignatureHelper.GetTimestampSeconds(_timeSynchronizer.OffsetMs);
        var sign = GateIoSignatureHelper.SignRest(method.Method, signPath, signQuery, bodyForSign,
            timestampSeconds, credentials.SecretKey);

        using var request = new HttpRequestMessage(method, url);
        request.Headers.Add("KEY", credentials.ApiKey);
        request.Headers.Add("Timestamp", timestampSeconds.ToString());
        request.Headers.Add("SIGN", sign);
        // Content is attached only for a non-null body, so an empty-string body still sends empty
        // JSON content while null sends none; both are signed as an empty string.
        if (body is not null)
        {
            request.Content = new StringContent(bodyForSign, Encoding.UTF8, "application/json");
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read as text before the status check so that error responses can be parsed
        // as well.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw BuildApiException(response.StatusCode, json, method, path);
        }

        try
        {
            // An empty or whitespace body is parsed as JSON null, so callers get a document with a
            // Null root instead of an exception.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "null" : json);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] Ошибка разбора ответа {Method} {Path}: {Preview}",
                method.Method, path, json.Length > 300 ? json[..300] + "..." : json);
            // An unparseable success body is logged with a 300-character preview and rethrown as
            // InvalidOperationException wrapping the JsonException.
            throw new InvalidOperationException($"GateIo: ошибка разбора ответа от {path}", ex);
        }
    }

    /// <summary>
    /// Gate.io возвращает бизнес-ошибку как <c>{ "label": "...", "message": "..." }</c>:
    /// разбираем и кладём метку в <see cref="GateIoApiException.ErrorCode"/>.
    /// </summary>
    private Exception BuildApiException(HttpStatusCode status, string json, HttpMethod method, string path)
    {
        string? label = null;
        string? message = null;
        try
        {
            // Only an object root is read. An array, a scalar or a non-JSON body leaves label and
            // message null.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                label = GateIoJson.ReadString(doc.RootElement, "label");
                message = GateIoJson.ReadString(doc.RootElement, "message");
            }
        }
        catch (JsonException)
        {
            // Не JSON – оставляем сырой текст в сообщении.
        }

        // Отсутствие сущности на GET — ожидаемо (нет позиции → USER_NOT_FOUND, нет ордера → 404) и
        // обрабатывается вызывающим кодом (pos=None…), поэтому шумом в лог ERROR не считаем.
        var benign = label is "POSITION_NOT_FOUND" or "ORDER_NOT_FOUND" or "AUTO_ORDER_NOT_FOUND" or "USER_NOT_FOUND";
        // The listed not-found labels are logged at Information and everything else at Error. When
        // there is no message, the raw body is logged.
        _logger.Log(benign ? LogLevel.Information : LogLevel.Error,
            "[Service] [GateIo] API error {Method} {Path}: {Status} {Label} {Message}", method.Method, path, (int)status, label ?? "-", message ?? json);

        // A non-empty label yields GateIoApiException, using the label as the message if message
        // is missing. Without a label, a plain HttpRequestException carries the status and the raw
        // body.
        if (!string.IsNullOrEmpty(label))
        {
            return new GateIoApiException(label, message ?? label, (int)status);
        }

        return new HttpRequestException($"GateIo API error ({method.Method} {path}): {(int)status} - {json}");
    }

    private static string BuildQuery(IReadOnlyDictionary<string, string>? query)
    {
        // A null or empty query gives an empty string, which keeps '?' out of the URL and signs an
        // empty query.
        if (query is null || query.Count == 0) return string.Empty;

        var sb = new StringBuilder(query.Count * 24);
        foreach (var kv in query)
        {
            if (sb.Length > 0) sb.Append('&');
            // Keys and values are percent-encoded with Uri.EscapeDataString and joined in
            // dictionary enumeration order; that exact string is both signed and sent.
            sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
        }

        return sb.ToString();
    }
}
