using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// Signed requests of the MEXC spot v3 API: the parameters plus <c>timestamp</c> are signed with
/// HMAC-SHA256 of the secret key, the hex signature is appended as <c>signature</c>, and the key goes
/// in the X-MEXC-APIKEY header. Every verb sends its parameters in the query string.
/// </summary>
public abstract partial class BaseMexcSpotSignedHttpService
{
    protected Task<T> GetSigned<T>(string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendSigned<T>(HttpMethod.Get, endpoint, queryString, credentials, cancellationToken);

    protected Task<T> PostSigned<T>(string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendSigned<T>(HttpMethod.Post, endpoint, queryString, credentials, cancellationToken);

    protected Task<T> DeleteSigned<T>(string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
        => SendSigned<T>(HttpMethod.Delete, endpoint, queryString, credentials, cancellationToken);

    private async Task<T> SendSigned<T>(HttpMethod method, string endpoint, string queryString,
        ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        var timestamp = GetTimestamp();
        var signed = string.IsNullOrEmpty(queryString)
            ? $"timestamp={timestamp}"
            : $"{queryString}&timestamp={timestamp}";
        signed += $"&signature={CreateSignature(signed, credentials.SecretKey)}";

        Logger.LogDebug("[MEXC {MarketType}] {Method} {Endpoint}", MarketTypeLabel, method, endpoint);

        using var request = new HttpRequestMessage(method, $"{endpoint}?{signed}");
        request.Headers.Add("X-MEXC-APIKEY", credentials.ApiKey);

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccessStatusCode(response, json);

        return JsonSerializer.Deserialize<T>(json)
            ?? throw new InvalidOperationException($"MEXC {MarketTypeLabel} {endpoint}: empty response");
    }
}
