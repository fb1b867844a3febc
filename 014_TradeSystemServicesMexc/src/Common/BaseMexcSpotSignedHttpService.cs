/*
 * Base for MEXC spot HTTP services that authenticate with an API key. PutWithApiKey and
 * DeleteWithApiKey build a URL from an endpoint and optional query string, send it with the
 * X-MEXC-APIKEY header, and on any non-success status log a warning and throw HttpRequestException
 * carrying the response body. CreateSignature computes an HMAC-SHA256 of a query string with the
 * secret key, and GetTimestamp returns the injected time synchronizer's timestamp.
 * EnsureSuccessStatusCode applies the same status check to a response whose body the caller has
 * already read.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.Mexc.Common;

public abstract partial class BaseMexcSpotSignedHttpService
{
    protected readonly HttpClient HttpClient;
    protected readonly ILogger Logger;
    private readonly IServerTimeSynchronizer timeSynchronizer;

    protected BaseMexcSpotSignedHttpService(
        HttpClient httpClient,
        ILogger logger,
        IServerTimeSynchronizer timeSynchronizer)
    {
        HttpClient = httpClient;
        Logger = logger;
        this.timeSynchronizer = timeSynchronizer;
    }

    protected abstract string MarketTypeLabel { get; }

    protected async Task PutWithApiKey(string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        // A null or empty query string yields the bare endpoint with no trailing '?'; otherwise
        // the string is appended exactly as given.
        var url = string.IsNullOrEmpty(queryString) ? endpoint : $"{endpoint}?{queryString}";
        // Only the endpoint is logged, not the query string.
        Logger.LogDebug("[MEXC {MarketType}] PUT {Endpoint}", MarketTypeLabel, endpoint);

        // Request and response are both disposed when the method returns.
        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Headers.Add("X-MEXC-APIKEY", credentials.ApiKey);

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read before throwing so both the log entry and the exception message
            // include the exchange's response text.
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            Logger.LogWarning("[MEXC {MarketType}] {Status}: {Body}",
                MarketTypeLabel, response.StatusCode, errorContent);
            throw new HttpRequestException($"MEXC {MarketTypeLabel} request failed: {response.StatusCode}, {errorContent}");
        }
    }

    /// <summary>
    /// Like PutWithApiKey, a non-success status is logged and thrown.
    /// </summary>
    protected async Task DeleteWithApiKey(string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        var url = string.IsNullOrEmpty(queryString) ? endpoint : $"{endpoint}?{queryString}";
        Logger.LogDebug("[MEXC {MarketType}] DELETE {Endpoint}", MarketTypeLabel, endpoint);

        using var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.Add("X-MEXC-APIKEY", credentials.ApiKey);

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            Logger.LogWarning("[MEXC {MarketType}] {Status}: {Body}",
                MarketTypeLabel, response.StatusCode, errorContent);
            throw new HttpRequestException($"MEXC {MarketTypeLabel} request failed: {response.StatusCode}, {errorContent}");
        }
    }

    protected static string CreateSignature(string queryString, string secretKey)
    {
        // The HMAC covers the exact string passed in, so any later change to parameter order or
        // encoding yields a different signature.
        return HmacSignatureHelper.CreateHmacSha256(queryString, secretKey);
    }

    protected long GetTimestamp() => timeSynchronizer.GetTimestamp();

    /// <summary>
    /// Logs at error level, unlike the warnings in the Put and Delete helpers, and throws with the
    /// given json in the message.
    /// </summary>
    protected void EnsureSuccessStatusCode(HttpResponseMessage response, string json)
    {
        if (!response.IsSuccessStatusCode)
        {
            Logger.LogError("MEXC {MarketType} request failed: {StatusCode}, {Json}", MarketTypeLabel, response.StatusCode, json);
            throw new HttpRequestException($"MEXC {MarketTypeLabel} request failed: {response.StatusCode}, {json}");
        }
    }
}
