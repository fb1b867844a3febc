using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Common;
using TradeSystem.Services.Constants;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// Base for MEXC futures (contract) signed HTTP services.
/// </summary>
public abstract partial class BaseMexcFuturesSignedHttpService
{
    /// <summary>
    /// Supplies the timestamp used in signed requests, so clock skew against the exchange is
    /// handled outside this class.
    /// </summary>
    private readonly IServerTimeSynchronizer _timeSynchronizer;

    /// <summary>
    /// HTTP client for making API requests.
    /// </summary>
    protected readonly HttpClient HttpClient;

    /// <summary>
    /// Logger instance for logging operations.
    /// </summary>
    protected readonly ILogger Logger;

    /// <summary>
    /// Market type label for logging and error messages.
    /// </summary>
    protected abstract string MarketTypeLabel { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseMexcFuturesSignedHttpService"/> class.
    /// </summary>
    /// <param name="httpClient">The HTTP client instance (typically injected from DI).</param>
    /// <param name="logger">The logger instance for logging operations.</param>
    /// <param name="timeSynchronizer">Server time synchronizer used for request timestamps.</param>
    protected BaseMexcFuturesSignedHttpService(HttpClient httpClient, ILogger logger, IServerTimeSynchronizer timeSynchronizer)
    {
        HttpClient = httpClient;
        Logger = logger;
        _timeSynchronizer = timeSynchronizer;
    }

    /// <summary>
    /// Creates HMAC SHA256 signature using sorted query parameters.
    /// </summary>
    /// <param name="apiKey">The API key.</param>
    /// <param name="timestamp">The request timestamp.</param>
    /// <param name="queryParams">Raw query string (unsorted) to sort before signing.</param>
    /// <param name="secretKey">The secret key for HMAC computation.</param>
    /// <returns>The hex-encoded signature.</returns>
    private static string CreateSignature(string apiKey, long timestamp, string queryParams, string secretKey)
    {
        // The same sorted string must be both signed and sent; if the two orders differ, the
        // exchange rejects the signature.
        var sortedParams = SortQueryParams(queryParams);
        // The key, timestamp and parameters are joined with no separators, e.g. key "k", timestamp
        // 1700 and "a=1" give "k1700a=1".
        var signatureMessage = $"{apiKey}{timestamp}{sortedParams}";
        return HmacSignatureHelper.CreateHmacSha256(signatureMessage, secretKey);
    }

    /// <summary>
    /// Sorts query parameters alphabetically by key for MEXC signature computation.
    /// </summary>
    /// <param name="queryParams">Raw query string with key-value pairs separated by '&amp;'.</param>
    /// <returns>Sorted query string.</returns>
    private static string SortQueryParams(string queryParams)
    {
        if (string.IsNullOrEmpty(queryParams))
        {
            return string.Empty;
        }
        // Values are not decoded or re-encoded; each pair is signed exactly as written.
        var parameters = queryParams.Split('&');
        // Array.Sort is not stable, so pairs that share a key may come out in any order relative
        // to each other.
        Array.Sort(parameters, static (x, y) =>
        {
            // Only the text before the first '=' is compared, so a pair with no '=' sorts by its
            // whole text.
            var xKey = x.Split('=')[0];
            var yKey = y.Split('=')[0];
            // Ordinal comparison sorts uppercase keys before lowercase ones and ignores culture,
            // which keeps the signed order deterministic.
            return string.Compare(xKey, yKey, StringComparison.Ordinal);
        });
        return string.Join(Symbols.MexcContractQueryParamSeparator, parameters);
    }

    /// <summary>
    /// Handles MEXC futures API response envelope and error parsing.
    /// </summary>
    /// <typeparam name="T">The expected response data type.</typeparam>
    /// <param name="json">The raw JSON response string.</param>
    /// <param name="operation">The operation name for error context.</param>
    /// <returns>The deserialized response data if successful.</returns>
    /// <exception cref="HttpRequestException">Thrown when the API returns an error response.</exception>
    /// <exception cref="InvalidOperationException">Thrown when response deserialization fails.</exception>
    private T HandleResponse<T>(string json, string operation)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // Only an explicit false success flag counts as an error; a body with no success field is
        // accepted. GetBoolean throws if the field is not a JSON boolean.
        if (root.TryGetProperty(ApiResponseFields.MexcSuccess, out JsonElement successElement) && !successElement.GetBoolean())
        {
            // -1 marks an envelope with no error code.
            var errorCode = root.TryGetProperty(ApiResponseFields.MexcCode, out JsonElement codeElement) ? codeElement.GetInt32() : -1;
            var message = root.TryGetProperty(ApiResponseFields.MexcMessage, out JsonElement msgElement) ? msgElement.GetString() : null;
            Logger.LogError(ErrorMessages.MexcContractApiError, MarketTypeLabel, operation, errorCode, message);
            throw new MexcFuturesApiException(errorCode,
                $"{MarketTypeLabel} API error: {errorCode} - {message ?? ErrorValues.UnknownError}");
        }
        // When a data field is present, only that payload is deserialized; without one, the whole
        // body is treated as the payload.
        if (root.TryGetProperty(ApiResponseFields.MexcData, out JsonElement dataElement))
        {
            // Deserialization uses default options, so property matching is case-sensitive and
            // relies on the JsonPropertyName attributes.
            T? result = JsonSerializer.Deserialize<T>(dataElement.GetRawText());
            // A JSON null data value deserializes to null and is turned into an
            // InvalidOperationException instead of being returned.
            if (result == null)
            {
                Logger.LogError(ErrorMessages.MexcJsonDeserializeNull, MarketTypeLabel, operation);
                throw new InvalidOperationException(ErrorMessages.FailedToDeserializeResponseFrom + operation);
            }
            return result;
        }
        T? directResult = JsonSerializer.Deserialize<T>(json);
        if (directResult == null)
        {
            Logger.LogError(ErrorMessages.MexcResponseDeserializeNull, MarketTypeLabel, operation);
            throw new InvalidOperationException(ErrorMessages.FailedToDeserializeResponseFrom + operation);
        }
        return directResult;
    }

    /// <summary>
    /// Gets a timestamp in milliseconds from the server time synchronizer.
    /// </summary>
    /// <returns>Current server-synchronized timestamp in milliseconds.</returns>
    protected long GetTimestamp()
    {
        return _timeSynchronizer.GetTimestamp();
    }

    /// <summary>
    /// Ensures the HTTP response indicates success; throws HttpRequestException with response body otherwise.
    /// </summary>
    /// <param name="response">HTTP response message.</param>
    /// <param name="json">Response body as string (for error message).</param>
    /// <exception cref="HttpRequestException">Thrown when response status code is not success.</exception>
    protected void EnsureSuccessStatusCode(HttpResponseMessage response, string json)
    {
        // This check must run before HandleResponse so that an error status with a non-JSON body
        // fails with its status code, not with a JSON parse error.
        if (!response.IsSuccessStatusCode)
        {
            // The whole body goes into both the log and the exception message, so large error
            // pages are copied in full.
            Logger.LogError(ErrorMessages.MexcApiError, MarketTypeLabel, response.StatusCode, json);
            throw new HttpRequestException(
                $"{MarketTypeLabel} API error: {response.StatusCode} - {json}");
        }
    }
}
