/*
 * GetSigned and PostSigned only shape the request path and body, then hand off to SendSigned.
 * SendSigned checks the credentials, takes a timestamp from the shared time synchronizer, signs,
 * sends and turns every failure into an exception. The signature covers the exact path string and
 * body text that are sent, so both must be final before signing. Derived services supply only
 * MarketTypeLabel and reuse the shared HttpClient and logger.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bitget.Common.Dto;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Bitget.Common;

/// <summary>
/// Base of the Bitget signed REST services (spot and USDT futures). Every request carries the
/// ACCESS-KEY, ACCESS-SIGN, ACCESS-TIMESTAMP and ACCESS-PASSPHRASE headers, where the signature is
/// Base64(HMAC-SHA256(timestamp + METHOD + path[?query] + body, secret)). A reply whose code is not
/// the success code throws <see cref="BitgetApiException"/>.
/// </summary>
public abstract class BitgetAuthenticatedHttpService
{
    /// <summary>
    /// Null properties are left out of POST bodies; because the signed text is this serialized
    /// string, changing these options changes the sent body and the signed body together.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Requests use a relative path, so this client needs a BaseAddress for SendAsync to succeed.
    /// </summary>
    protected readonly HttpClient HttpClient;
    protected readonly ILogger Logger;
    private readonly IServerTimeSynchronizer _timeSynchronizer;

    protected abstract string MarketTypeLabel { get; }

    protected BitgetAuthenticatedHttpService(HttpClient httpClient, ILogger logger, IServerTimeSynchronizer timeSynchronizer)
    {
        HttpClient = httpClient;
        Logger = logger;
        _timeSynchronizer = timeSynchronizer;
    }

    /// <summary>Signed GET; the query string (without '?') is part of the signed path.</summary>
    protected Task<BitgetApiResponse<T>> GetSigned<T>(
        string path,
        string? query,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // A null or empty query adds no '?'; query "symbol=BTCUSDT" gives "path?symbol=BTCUSDT",
        // and that whole string is both signed and requested.
        var requestPath = string.IsNullOrEmpty(query) ? path : $"{path}?{query}";
        return SendSigned<T>(HttpMethod.Get, requestPath, null, credentials, cancellationToken);
    }

    /// <summary>Signed POST; the JSON body is serialized once, and that same text is signed and sent.</summary>
    protected Task<BitgetApiResponse<TResponse>> PostSigned<TRequest, TResponse>(
        string path,
        TRequest body,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // Serializing only once keeps the signed text and the sent text identical byte for byte.
        var json = JsonSerializer.Serialize(body, RequestJsonOptions);
        return SendSigned<TResponse>(HttpMethod.Post, path, json, credentials, cancellationToken);
    }

    private async Task<BitgetApiResponse<T>> SendSigned<T>(
        HttpMethod method,
        string requestPath,
        string? body,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Wrong credential types are rejected before any timestamp is taken or network call is
        // made.
        if (credentials is not BitgetCredentials bitget || !bitget.IsValid)
            throw new InvalidOperationException("Bitget: invalid credentials (key, secret and passphrase are required).");

        // The same timestamp string goes into the signature and the ACCESS-TIMESTAMP header, so
        // both must come from this one variable.
        var timestamp = _timeSynchronizer.GetTimestamp().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // For a GET the signed text is timestamp + "GET" + "path?query" + empty body, for example
        // "1000GET/p?a=1".
        var signature = HmacSignatureHelper.CreateHmacSha256Base64(
            timestamp + method.Method.ToUpperInvariant() + requestPath + (body ?? string.Empty), bitget.SecretKey);

        Logger.LogInformation("[Bitget] [{MarketType}] Signed {Method} {Path}", MarketTypeLabel, method.Method, requestPath);

        using var request = new HttpRequestMessage(method, requestPath);
        request.Headers.Add("ACCESS-KEY", bitget.ApiKey);
        request.Headers.Add("ACCESS-SIGN", signature);
        request.Headers.Add("ACCESS-TIMESTAMP", timestamp);
        request.Headers.Add("ACCESS-PASSPHRASE", bitget.Passphrase);
        request.Headers.Add("locale", "en-US");
        // Only POST passes a body; a GET sends no content and signs an empty body.
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // A non-2xx reply first tries to surface Bitget's own code as BitgetApiException and falls
        // back to HttpRequestException only when that fails.
        if (!response.IsSuccessStatusCode)
        {
            Logger.LogError("[Bitget] [{MarketType}] HTTP error ({Method} {Path}): {StatusCode} {Response}",
                MarketTypeLabel, method.Method, requestPath, response.StatusCode, content);
            // An error body with a Bitget code throws BitgetApiException; anything else the HTTP error below.
            TryThrowApiException(content);
            throw new HttpRequestException(
                $"Bitget {MarketTypeLabel} API error ({method.Method} {requestPath}): {response.StatusCode} - {content}");
        }

        BitgetApiResponse<T>? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<BitgetApiResponse<T>>(content);
        }
        catch (JsonException ex)
        {
            // A reply longer than 300 characters is logged as its first 300 characters followed by
            // "...".
            var preview = content.Length > 300 ? content[..300] + "..." : content;
            Logger.LogError(ex, "[Bitget] [{MarketType}] Cannot parse the reply of {Path}: {Preview}", MarketTypeLabel, requestPath, preview);
            throw new InvalidOperationException($"Bitget: cannot parse the reply of {requestPath}", ex);
        }

        // A body that is the JSON literal null deserializes to null.
        if (parsed is null)
            throw new InvalidOperationException($"Bitget: empty reply from {requestPath}");

        // A 2xx reply with a non-success or missing code also throws, so callers only ever receive
        // success envelopes.
        if (!string.Equals(parsed.Code, BitgetApiErrorCodes.Success, StringComparison.Ordinal))
            throw new BitgetApiException(parsed.Code, parsed.Msg);

        return parsed;
    }

    /// <summary>
    /// Returns quietly when the body is not JSON or has no code or a success code, which leaves the
    /// caller to throw its HTTP error; JsonElement lets any data shape deserialize.
    /// </summary>
    private static void TryThrowApiException(string json)
    {
        BitgetApiResponse<JsonElement>? api;
        try
        {
            api = JsonSerializer.Deserialize<BitgetApiResponse<JsonElement>>(json);
        }
        catch (JsonException)
        {
            return;
        }

        if (api is not null && !string.IsNullOrEmpty(api.Code) && api.Code != BitgetApiErrorCodes.Success)
            throw new BitgetApiException(api.Code, api.Msg);
    }
}
