using System.Text;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// Signed requests of the MEXC futures (contract) API: the headers ApiKey, Request-Time and Signature,
/// where Signature is HMAC-SHA256 of key + time + parameters (the sorted query string for GET and
/// DELETE, the JSON body for POST). The reply's {success, code, message, data} envelope is read by
/// HandleResponse.
/// </summary>
public abstract partial class BaseMexcFuturesSignedHttpService
{
    protected Task<T> GetSigned<T>(string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendSigned<T>(HttpMethod.Get, endpoint, queryString, null, credentials, cancellationToken);

    protected Task<T> DeleteSigned<T>(string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendSigned<T>(HttpMethod.Delete, endpoint, queryString, null, credentials, cancellationToken);

    protected Task<T> PostSigned<T>(string endpoint, string jsonBody,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendSigned<T>(HttpMethod.Post, endpoint, null, jsonBody, credentials, cancellationToken);

    private async Task<T> SendSigned<T>(HttpMethod method, string endpoint, string? queryString, string? jsonBody,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var timestamp = GetTimestamp();
        var query = SortQueryParams(queryString ?? string.Empty);
        var signature = CreateSignature(credentials.ApiKey, timestamp, jsonBody ?? query, credentials.SecretKey);

        using var request = new HttpRequestMessage(method, string.IsNullOrEmpty(query) ? endpoint : $"{endpoint}?{query}");
        request.Headers.Add("ApiKey", credentials.ApiKey);
        request.Headers.Add("Request-Time", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.Add("Signature", signature);
        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        Logger.LogDebug("[MEXC {MarketType}] {Method} {Endpoint}", MarketTypeLabel, method, endpoint);

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccessStatusCode(response, json);
        return HandleResponse<T>(json, endpoint);
    }
}
