/*
 * Sends signed requests to the KuCoin Futures REST API and returns the contents of the response's
 * "data" field as a standalone JsonDocument. GetAsync, PostAsync and DeleteAsync all pass into
 * SendAsync. SendAsync makes one attempt through SendOnceAsync and repeats it once, with a fresh
 * timestamp and signature, if the exchange rejects the timestamp. SendOnceAsync checks the
 * credentials, builds the path with its query string, signs it using the synchronizer's clock
 * offset and attaches the KC-API headers. It then parses the envelope, and BuildApiException turns
 * any non-success code into an exception. Only a relative path is set on each request, so the
 * HttpClient must carry the base address.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Аутентифицированный клиент KuCoin Futures REST API: ключ + секрет + passphrase + timestamp
/// + HMAC-подпись, passphrase-хеш и заголовок версии ключа API.
/// </summary>
public sealed class KuCoinAuthenticatedHttpService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private readonly IServerTimeSynchronizer _timeSynchronizer;

    public KuCoinAuthenticatedHttpService(HttpClient httpClient, ILogger logger, IServerTimeSynchronizer timeSynchronizer)
    {
        _httpClient = httpClient;
        _logger = logger;
        _timeSynchronizer = timeSynchronizer;
    }

    public Task<JsonDocument> GetAsync(string path, IReadOnlyDictionary<string, string>? query, ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, path, query, null, credentials, cancellationToken);

    public Task<JsonDocument> PostAsync(string path, string jsonBody, ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, path, null, jsonBody, credentials, cancellationToken);

    public Task<JsonDocument> DeleteAsync(string path, IReadOnlyDictionary<string, string>? query, ExchangeCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, path, query, null, credentials, cancellationToken);

    /// <summary>
    /// Only KuCoinCredentials carries the passphrase, so any other ExchangeCredentials subtype
    /// throws InvalidOperationException naming the received type and its exchange.
    /// </summary>
    public static KuCoinCredentials EnsureKuCoinCredentials(ExchangeCredentials credentials)
    {
        if (credentials is KuCoinCredentials kuCoin)
            return kuCoin;

        throw new InvalidOperationException(
            $"KuCoin API требует KuCoinCredentials с полем Passphrase. " +
            $"Получен {credentials.GetType().Name} для {credentials.ExchangeId}.");
    }

    private async Task<JsonDocument> SendAsync(
        HttpMethod method,
        string path,
        IReadOnlyDictionary<string, string>? query,
        string? body,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            return await SendOnceAsync(method, path, query, body, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (KuCoinApiException ex) when (ex.IsTimestampInvalid)
        {
            // 400002: unable to check timestamp — свежая метка; один повтор.
            _logger.LogInformation("[Service] [KuCoin] 400002 по времени подписи на {Method} {Path} — повтор с новой подписью", method.Method, path);
            // Only the filtered timestamp error leads here. The second attempt is not wrapped, so
            // any failure from it, including a repeated timestamp error, goes straight to the
            // caller. Query and body are reused unchanged; only the timestamp and signature are
            // rebuilt.
            return await SendOnceAsync(method, path, query, body, credentials, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<JsonDocument> SendOnceAsync(
        HttpMethod method,
        string path,
        IReadOnlyDictionary<string, string>? query,
        string? body,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Runs on every attempt before any network I/O, so invalid credentials throw without a
        // request being sent.
        var kuCoinCredentials = EnsureKuCoinCredentials(credentials);
        if (!kuCoinCredentials.IsValid)
            throw new InvalidOperationException("KuCoin: невалидные учётные данные (пустой ключ/секрет/passphrase).");

        // The signature must cover exactly the path that is sent, so this one string is used both
        // for signing and as the request URI. For example, "/api/v1/orders" with {status: active}
        // becomes "/api/v1/orders?status=active".
        var queryString = BuildQuery(query);
        var requestPath = queryString.Length > 0 ? path + "?" + queryString : path;
        // GET and DELETE pass a null body, so the empty string is signed; content is attached only
        // when body is non-null.
        var bodyJson = body ?? string.Empty;

        // The offset is read again on every attempt, so the retry picks up any newer offset the
        // synchronizer holds.
        var timestamp = KuCoinSignatureHelper.GetTimestampMs(_timeSynchronizer.OffsetMs);
        var signature = KuCoinSignatureHelper.SignRest(timestamp, method.Method, requestPath, bodyJson, kuCoinCredentials.SecretKey);

        using var request = new HttpRequestMessage(method, requestPath);
        request.Headers.Add("KC-API-KEY", kuCoinCredentials.ApiKey);
        request.Headers.Add("KC-API-TIMESTAMP", timestamp.ToString());
        request.Headers.Add("KC-API-SIGN", signature);
        // The passphrase is not sent raw: it is sent as the value SignPassphrase derives from it
        // with the secret, alongside the key-version header "3".
        request.Headers.Add("KC-API-PASSPHRASE",
            KuCoinSignatureHelper.SignPassphrase(kuCoinCredentials.Passphrase, kuCoinCredentials.SecretKey));
        request.Headers.Add("KC-API-KEY-VERSION", "3");
        if (body != null)
            request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read whatever the HTTP status, so error envelopes can still be inspected for
        // their code.
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        JsonDocument document;
        try
        {
            // An empty or whitespace body parses as "{}". That object has no code, so it ends in
            // BuildApiException's non-envelope branch.
            document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        }
        catch (JsonException ex)
        {
            // The preview is capped at 300 characters plus "..." to bound the log entry.
            _logger.LogError(ex, "[Service] [KuCoin] Ошибка разбора ответа {Method} {Path} ({Status}): {Preview}",
                method.Method, path, (int)response.StatusCode, json.Length > 300 ? json[..300] + "..." : json);
            throw new HttpRequestException($"KuCoin API error ({method.Method} {path}): {(int)response.StatusCode} - не JSON");
        }

        using (document)
        {
            var root = document.RootElement;
            // ReadString also returns numbers as raw text, so a code sent as the number 200000
            // still matches SuccessCode.
            var code = KuCoinJson.ReadString(root, "code") ?? string.Empty;
            // The envelope code is checked before the HTTP status, so an error body on a 4xx/5xx
            // response yields a KuCoinApiException carrying the exchange code rather than a plain
            // HttpRequestException.
            if (!string.Equals(code, KuCoinJson.SuccessCode, StringComparison.Ordinal))
                throw BuildApiException(response.StatusCode, code, KuCoinJson.ReadString(root, "msg"), method, path, json);

            // HTTP-код ошибки при коде 200000 — считаем сбоем протокола.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"KuCoin API error ({method.Method} {path}): {(int)response.StatusCode} - {json}");

            // Копию data отдаём наружу: корневой JsonDocument освобождается,
            // а его элементы после Dispose падают с ObjectDisposedException.
            var data = root.TryGetProperty("data", out var dataElement) ? dataElement.GetRawText() : "null";
            // A missing "data" field becomes a document whose root is JSON null. The returned
            // document is independent of the disposed one and must be disposed by the caller.
            return JsonDocument.Parse(data);
        }
    }

    private Exception BuildApiException(HttpStatusCode status, string code, string? message, HttpMethod method, string path, string json)
    {
        // An empty code means the "code" field was absent or was neither a string nor a number.
        if (string.IsNullOrEmpty(code))
        {
            // Ответ не в формате envelope.
            return new HttpRequestException($"KuCoin API error ({method.Method} {path}): {(int)status} - {json}");
        }

        // "message ?? code" keeps the exception message non-null when the envelope has no msg.
        var exception = new KuCoinApiException(code, message ?? code, (int)status);
        // Order not found, non-unified account, auth and timestamp errors are logged at
        // Information; every other code is logged at Error. The exception is returned for the
        // caller to throw.
        var level = exception.IsOrderNotFound || exception.IsAccountNotUnified || exception.IsAuthError || exception.IsTimestampInvalid
            ? LogLevel.Information
            : LogLevel.Error;
        _logger.Log(level, "[Service] [KuCoin] API error {Method} {Path}: HTTP {Status} code={Code} {Message}",
            method.Method, path, (int)status, code, message ?? json);
        return exception;
    }

    /// <summary>
    /// Pairs are appended verbatim, without URL encoding, in the dictionary's enumeration order;
    /// e.g. {symbol: XBTUSDTM, side: buy} gives "symbol=XBTUSDTM&amp;side=buy". The capacity
    /// reserves 24 characters per pair.
    /// </summary>
    private static string BuildQuery(IReadOnlyDictionary<string, string>? query)
    {
        if (query == null || query.Count == 0)
            return string.Empty;

        var sb = new StringBuilder(query.Count * 24);
        foreach (var pair in query)
        {
            if (sb.Length > 0)
                sb.Append('&');
            sb.Append(pair.Key).Append('=').Append(pair.Value);
        }
        return sb.ToString();
    }
}
