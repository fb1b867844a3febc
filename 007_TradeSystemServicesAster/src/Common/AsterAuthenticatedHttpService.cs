/*
 * Sends signed requests to the Aster REST API and returns the parsed JSON. Each public verb method
 * goes through SendAsync, which calls SendOnceAsync and repeats it once with a fresh nonce when
 * the server reports an invalid nonce. SendOnceAsync checks the credentials, takes a nonce from
 * NextNonce, and builds a sorted, form-encoded payload signed by AsterEip712Signer. It sends
 * payload plus signature as the body for POST and PUT, or as the query string otherwise, and
 * BuildApiException turns failed responses into exceptions. The nonce counter is static, so every
 * instance in the process draws from one increasing sequence.
 */
namespace TradeSystem.Services.Aster.Common;

using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;

/// <summary>
/// Authenticated HTTP service for Aster DEX (Web3 wallet signing, EIP-712).
/// </summary>
public sealed class AsterAuthenticatedHttpService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private readonly string _marketLabel;
    /// <summary>
    /// Chain id that goes into the EIP-712 domain of every signature; defaults to the mainnet
    /// value.
    /// </summary>
    private readonly long _chainId;
    /// <summary>
    /// When true, every response is logged with its status and up to 2000 characters of body,
    /// success or not.
    /// </summary>
    private readonly bool _logRawResponses;

    /// <summary>
    /// Ticks of the Unix epoch, subtracted in NextNonce so time is counted from it.
    /// </summary>
    private static readonly long UnixEpochTicks = DateTime.UnixEpoch.Ticks;
    private static readonly object NonceLock = new();
    /// <summary>
    /// Last nonce handed out, shared by all instances and read or written only under NonceLock.
    /// </summary>
    private static long _lastNonce;

    public AsterAuthenticatedHttpService(HttpClient httpClient, ILogger logger, string marketLabel, long chainId = AsterEip712Signer.MainnetChainId, bool logRawResponses = false)
    {
        _httpClient = httpClient;
        _logger = logger;
        _marketLabel = marketLabel;
        _chainId = chainId;
        _logRawResponses = logRawResponses;
    }

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it.
    /// </summary>
    public Task<JsonDocument> GetAsync(string path, IReadOnlyDictionary<string, string>? parameters, ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, path, parameters, credentials, cancellationToken);

    public Task<JsonDocument> PostAsync(string path, IReadOnlyDictionary<string, string>? parameters, ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, path, parameters, credentials, cancellationToken);

    public Task<JsonDocument> PutAsync(string path, IReadOnlyDictionary<string, string>? parameters, ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Put, path, parameters, credentials, cancellationToken);

    public Task<JsonDocument> DeleteAsync(string path, IReadOnlyDictionary<string, string>? parameters, ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Delete, path, parameters, credentials, cancellationToken);

    /// <summary>
    /// Any credentials type other than AsterCredentials is rejected with InvalidOperationException
    /// naming the type received.
    /// </summary>
    public static AsterCredentials EnsureAsterCredentials(ExchangeCredentials credentials)
    {
        if (credentials is AsterCredentials aster)
        {
            return aster;
        }

        throw new InvalidOperationException(
            $"Aster API требует AsterCredentials (адрес API-кошелька, его приватный ключ, адрес основного кошелька). " +
            $"Получен {credentials.GetType().Name} для {credentials.ExchangeId}.");
    }

    /// <summary>
    /// Returns microseconds since the Unix epoch (ticks are 100 ns, hence the division by 10),
    /// raised to last+1 when the clock has not moved past the last value: two calls in the same
    /// microsecond at time T yield T and T+1. The comparison runs under the lock, so returned
    /// values strictly increase across threads and instances.
    /// </summary>
    public static long NextNonce()
    {
        var nonce = (DateTime.UtcNow.Ticks - UnixEpochTicks) / 10;
        lock (NonceLock)
        {
            if (nonce <= _lastNonce)
            {
                nonce = _lastNonce + 1;
            }

            _lastNonce = nonce;
            return nonce;
        }
    }

    /// <summary>
    /// Adds nonce, user (WalletAddress) and signer (ApiKey) to the caller's parameters, sorts the
    /// pairs, form-encodes them and signs that exact escaped string, so the caller must send the
    /// returned payload unchanged.
    /// </summary>
    public static string BuildSignedPayload(IReadOnlyDictionary<string, string>? parameters, AsterCredentials creds, long nonce, long chainId, out string signature)
    {
        // Room for the caller's pairs plus the three added below.
        var pairs = new List<KeyValuePair<string, string>>((parameters?.Count ?? 0) + 3);
        if (parameters != null)
        {
            pairs.AddRange(parameters);
        }

        pairs.Add(new KeyValuePair<string, string>("nonce", nonce.ToString()));
        pairs.Add(new KeyValuePair<string, string>("user", creds.WalletAddress.Trim()));
        pairs.Add(new KeyValuePair<string, string>("signer", creds.ApiKey.Trim()));
        // Ordinal comparison makes the order independent of culture; uppercase keys sort before
        // lowercase ones, so "Z" comes before "a".
        pairs.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

        var payload = FormEncode(pairs);
        signature = AsterEip712Signer.Sign(payload, creds.SecretKey, chainId);
        return payload;
    }

    /// <summary>
    /// Only a nonce rejection is retried, and only once; the retry signs again with a new nonce,
    /// and a second failure of any kind reaches the caller.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? parameters, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            return await SendOnceAsync(method, path, parameters, credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (AsterApiException ex) when (ex.IsNonceInvalid)
        {
            // Сервер отклонил nonce — одна повторная попытка с новым nonce и новой подписью.
            _logger.LogInformation(
                "[Service] [Aster] [{Market}] {Code} по nonce на {Method} {Path} — повтор с новым nonce",
                _marketLabel, ex.Code, method.Method, path);
            return await SendOnceAsync(method, path, parameters, credentials, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<JsonDocument> SendOnceAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? parameters, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var creds = EnsureAsterCredentials(credentials);
        // Checked before a nonce is taken, so bad credentials fail without sending anything.
        if (!creds.IsValid)
        {
            throw new InvalidOperationException("Aster: невалидные учётные данные (пустой адрес / ключ / кошелёк).");
        }

        var nonce = NextNonce();
        var payload = BuildSignedPayload(parameters, creds, nonce, _chainId, out var signature);
        // The signature is appended after signing, so it is not part of the signed text.
        var body = payload + "&signature=" + signature;

        // POST and PUT carry the string as a form body; GET and DELETE put the same string in the
        // query.
        var isBodyRequest = method == HttpMethod.Post || method == HttpMethod.Put;
        var url = isBodyRequest ? path : path + "?" + body;

        using var request = new HttpRequestMessage(method, url);
        if (isBodyRequest)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error codes can be decoded from it.
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (_logRawResponses)
        {
            _logger.LogInformation(
                "[ASTP] [{Market}] {Method} {Path} → HTTP {Status} {Body}",
                _marketLabel,
                method.Method,
                path,
                (int)response.StatusCode,
                json.Length > 2000 ? json[..2000] + "…" : json);
        }

        if (!response.IsSuccessStatusCode)
        {
            throw BuildApiException(response.StatusCode, method, path, json);
        }

        try
        {
            // An empty or whitespace body on success becomes an empty object, so callers always
            // get a document.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "[Service] [Aster] [{Market}] Ошибка разбора ответа {Method} {Path} ({Status}): {Preview}",
                _marketLabel, method.Method, path, (int)response.StatusCode,
                json.Length > 300 ? json[..300] + "..." : json);
            // A success status with a body that is not JSON is logged with its first 300
            // characters and reported as HttpRequestException.
            throw new HttpRequestException($"Aster API error ({method.Method} {path}): {(int)response.StatusCode} - не JSON");
        }
    }

    /// <summary>
    /// Извлекает code и msg из тела ответа об ошибке вида {"code": N, "msg": "..."} и возвращает AsterApiException;
    /// если ни кода, ни сообщения нет — HttpRequestException с телом ответа.
    /// </summary>
    private Exception BuildApiException(System.Net.HttpStatusCode status, HttpMethod method, string path, string json)
    {
        int code = 0;
        string? msg = null;
        // A body that is not JSON, such as an HTML error page, leaves code 0 and msg null.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("code", out var codeEl) && AsterJson.TryReadInt64(codeEl, out var parsedCode))
                {
                    code = (int)parsedCode;
                }

                if (doc.RootElement.TryGetProperty("msg", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
                {
                    msg = msgEl.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        // With neither a code nor a message there is nothing exchange-specific to report, so the
        // raw body goes into a plain HttpRequestException.
        if (code == 0 && msg == null)
        {
            return new HttpRequestException($"Aster API error ({method.Method} {path}): {(int)status} - {json}");
        }

        // When msg is absent the whole body is used as the message.
        var apiException = new AsterApiException(code, msg ?? json, (int)status);
        // Ненайденный ордер, сбой nonce / подписи и требование депозита логируются как Information, остальное — как Error.
        var level = apiException.IsOrderNotFound || apiException.IsNonceInvalid || apiException.IsSignatureInvalid || apiException.IsDepositRequired
            ? LogLevel.Information
            : LogLevel.Error;
        _logger.Log(level, "[Service] [Aster] [{Market}] API error {Method} {Path}: HTTP {Status} code={Code} {Message}",
            _marketLabel, method.Method, path, (int)status, code, msg ?? json);
        return apiException;
    }

    /// <summary>
    /// Escapes keys and values with Uri.EscapeDataString, so a space becomes %20 and an '&amp;' or
    /// '=' inside a value cannot split a pair: a="x y", b="1" gives a=x%20y&amp;b=1.
    /// </summary>
    private static string FormEncode(List<KeyValuePair<string, string>> pairs)
    {
        var sb = new StringBuilder(pairs.Count * 24);
        foreach (var pair in pairs)
        {
            if (sb.Length > 0)
            {
                sb.Append('&');
            }

            sb.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value));
        }

        return sb.ToString();
    }
}
