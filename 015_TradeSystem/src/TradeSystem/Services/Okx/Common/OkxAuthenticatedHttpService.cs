/*
 * Base for services that send signed GET and POST requests to the OKX REST API and turn the JSON
 * replies into typed results. Each call casts the credentials to OkxCredentials and takes a
 * timestamp corrected by the server time offset. It signs the timestamp, method, path and body
 * with the secret key, adds four auth headers and sends through the shared HttpClient. A
 * non-success status, or a body that deserializes to null, ends in an exception. Subclasses only
 * supply the market label used in log and error text.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlgoOrderModels;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Okx.Common;

public abstract class OkxAuthenticatedHttpService
{
    protected readonly HttpClient HttpClient;
    protected readonly ILogger Logger;
    private readonly IServerTimeSynchronizer _timeSynchronizer;

    /// <summary>
    /// Used only in log and exception messages to name the market of the call.
    /// </summary>
    protected abstract string MarketTypeLabel { get; }

    protected OkxAuthenticatedHttpService(HttpClient httpClient, ILogger logger, IServerTimeSynchronizer timeSynchronizer)
    {
        HttpClient = httpClient;
        Logger = logger;
        _timeSynchronizer = timeSynchronizer;
    }

    protected async Task<T> GetAuthenticatedAsync<T>(ExchangeCredentials credentials, string path, string query, CancellationToken cancellationToken)
    {
        var credentialsObj = GetOkxCredentials(credentials);

        // The signature covers the path plus query string and an empty body, so the signed path
        // must match the request URI exactly. The query is passed without its leading question
        // mark, which is added here.
        var timestamp = OkxAuthenticationService.GetAdjustedTimestamp(_timeSynchronizer.OffsetMs);
        var requestPath = string.IsNullOrEmpty(query) ? path : $"{path}?{query}";
        var signature = OkxAuthenticationService.GenerateSignature(timestamp, "GET", requestPath, string.Empty, credentialsObj.SecretKey);

        Logger.LogInformation("Fetching {MarketType} balance from OKX with path {Path} (timestamp: {Timestamp}) (advanced)", MarketTypeLabel, path, timestamp, StringTable.GetString160());

        // requestPath is relative, so the HttpClient needs a BaseAddress for SendAsync to resolve
        // it.
        using var request = new HttpRequestMessage(HttpMethod.Get, requestPath);
        AddHeaders(request, credentialsObj.ApiKey, signature, timestamp, credentialsObj.Passphrase);

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        // The body is read before the status check so that failures can be logged and thrown with
        // the server's reply text.
        if (!response.IsSuccessStatusCode)
        {
            Logger.LogError("Failed to fetch {MarketType} balance from OKX. Status Code: {StatusCode}. Response: {Content}", MarketTypeLabel, response.StatusCode, responseContent);
            throw new HttpRequestException($"Failed to fetch {MarketTypeLabel} balance from OKX: {response.StatusCode} - {responseContent}");
        }

        // Default JsonSerializer options match property names case-sensitively, so T's properties
        // or their attributes must match the JSON names exactly.
        var result = JsonSerializer.Deserialize<T>(responseContent);
        if (result == null)
        {
            Logger.LogError("Failed to deserialize {MarketType} balance response from OKX. Path: {Path}", MarketTypeLabel, path);
            throw new InvalidOperationException("Failed to deserialize response from OKX. Path: " + path);
        }

        return result;
    }

    protected async Task<TResponse> PostAuthenticatedAsync<TRequest, TResponse>(ExchangeCredentials credentials, string path, TRequest body, CancellationToken cancellationToken)
    {
        var credentialsObj = GetOkxCredentials(credentials);

        // The body is serialized once, and that same string is both signed and sent. Serializing
        // it again could change the text and break the signature.
        var requestJson = JsonSerializer.Serialize(body);
        var timestamp = OkxAuthenticationService.GetAdjustedTimestamp(_timeSynchronizer.OffsetMs);
        // POST requests are signed over the bare path, with no query string.
        var signature = OkxAuthenticationService.GenerateSignature(timestamp, "POST", path, requestJson, credentialsObj.SecretKey);

        Logger.LogInformation("Performing POST {MarketType} operation on OKX {Path} (timestamp: {Timestamp})", MarketTypeLabel, path, timestamp);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, path);
        AddHeaders(httpRequest, credentialsObj.ApiKey, signature, timestamp, credentialsObj.Passphrase);
        httpRequest.Content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            Logger.LogError("Failed to fetch {MarketType} balance from OKX. Status Code: {StatusCode}. Response: {Content}", MarketTypeLabel, response.StatusCode, responseContent);
            throw new HttpRequestException($"Failed to fetch {MarketTypeLabel} balance from OKX: {response.StatusCode} - {responseContent}");
        }

        var result = JsonSerializer.Deserialize<TResponse>(responseContent);
        if (result == null)
        {
            Logger.LogError("Failed to deserialize {MarketType} balance response from OKX. Path: {Path}", MarketTypeLabel, path);
            throw new InvalidOperationException("Failed to deserialize response from OKX. Path: " + path);
        }

        return result;
    }

    private static void AddHeaders(HttpRequestMessage request, string apiKey, string signature, string timestamp, string passphrase)
    {
        request.Headers.Add(StringTable.GetString85(), apiKey);
        request.Headers.Add(StringTable.GetString86(), signature);
        request.Headers.Add(StringTable.GetString87(), timestamp);
        request.Headers.Add(StringTable.GetString88(), passphrase);
    }

    /// <summary>
    /// Any credentials object that is not OkxCredentials, including null, throws
    /// InvalidOperationException before a request is built.
    /// </summary>
    private static OkxCredentials GetOkxCredentials(ExchangeCredentials credentials)
    {
        var credentialsObj = credentials as OkxCredentials;
        if (credentialsObj is not null)
        {
            return credentialsObj;
        }

        throw new InvalidOperationException("Invalid credentials type.");
    }
}
