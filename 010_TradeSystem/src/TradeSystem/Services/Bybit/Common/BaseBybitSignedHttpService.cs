using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Bybit.Common;

/// <summary>
/// Base for the signed Bybit V5 REST services (spot and linear). Every request carries
/// X-BAPI-API-KEY, X-BAPI-TIMESTAMP, X-BAPI-RECV-WINDOW and X-BAPI-SIGN, where the signature is the
/// lowercase hex HMAC-SHA256 of timestamp + apiKey + recvWindow + (query string for GET, JSON body
/// for POST). The whole V5 envelope (retCode/retMsg/result) is returned to the caller, which checks
/// RetCode itself.
/// </summary>
public abstract class BaseBybitSignedHttpService
{
    private const string RecvWindow = "5000";

    private static readonly JsonSerializerOptions BodyOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IServerTimeSynchronizer? _timeSynchronizer;

    protected readonly HttpClient HttpClient;
    protected readonly ILogger Logger;

    protected BaseBybitSignedHttpService(
        HttpClient httpClient,
        ILogger logger,
        IServerTimeSynchronizer? timeSynchronizer)
    {
        HttpClient = httpClient;
        Logger = logger;
        _timeSynchronizer = timeSynchronizer;
    }

    protected abstract string MarketTypeLabel { get; }

    /// <summary>
    /// Signed GET: the query string is signed as it is sent, so its parameters must already be in
    /// their final order and encoding.
    /// </summary>
    protected Task<T> GetSigned<T>(
        string path,
        string? query,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        var payload = query ?? string.Empty;
        var uri = string.IsNullOrEmpty(payload) ? path : path + "?" + payload;
        return SendSigned<T>(HttpMethod.Get, path, uri, payload, null, credentials, cancellationToken);
    }

    /// <summary>
    /// Signed POST: the JSON body (null fields left out) is both the signed payload and the content.
    /// </summary>
    protected Task<TResponse> PostSigned<TRequest, TResponse>(
        string path,
        TRequest body,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(body, BodyOptions);
        return SendSigned<TResponse>(HttpMethod.Post, path, path, json, json, credentials, cancellationToken);
    }

    private async Task<T> SendSigned<T>(
        HttpMethod method,
        string path,
        string requestUri,
        string payload,
        string? jsonBody,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        var timestamp = (_timeSynchronizer?.GetTimestamp() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        var signature = HmacSignatureHelper.CreateHmacSha256(
            timestamp + credentials.ApiKey + RecvWindow + payload, credentials.SecretKey);

        using var request = new HttpRequestMessage(method, requestUri);
        request.Headers.Add("X-BAPI-API-KEY", credentials.ApiKey);
        request.Headers.Add("X-BAPI-TIMESTAMP", timestamp);
        request.Headers.Add("X-BAPI-RECV-WINDOW", RecvWindow);
        request.Headers.Add("X-BAPI-SIGN", signature);
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        Logger.LogDebug("[Bybit] [{MarketType}] Signed {Method} {Path}", MarketTypeLabel, method.Method, path);

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            Logger.LogError("[Bybit] [{MarketType}] HTTP error ({Method} {Path}): {StatusCode} {Response}",
                MarketTypeLabel, method.Method, path, response.StatusCode, content);
            throw new HttpRequestException(
                $"Bybit {MarketTypeLabel} API error ({method.Method} {path}): {response.StatusCode} - {content}");
        }

        return JsonSerializer.Deserialize<T>(content)
            ?? throw new InvalidOperationException($"Bybit {MarketTypeLabel}: empty response from {path}");
    }
}
