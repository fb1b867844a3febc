/*
 * Sends signed GET, POST and DELETE requests to BingX and turns replies into typed responses or
 * exceptions. The three wrappers only pick the HTTP method. SendSigned copies the parameters, adds
 * an offset-adjusted timestamp, signs the canonical string with the secret, and sends everything
 * in the query with the API key header. Replies pass three checks in order, HTTP status, JSON
 * shape and API code, and each failure raises its own exception type.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using Microsoft.Extensions.Logging;
using TradeSystem.Services.BingX.Common.Dto;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Базовый класс для HTTP сервисов торговли BingX (фьючерсы и спот).
/// Предоставляет методы GET/POST/DELETE с подписью HMAC-SHA256.
/// </summary>
public abstract class BingXAuthenticatedHttpService(
    HttpClient httpClient,
    ILogger logger,
    IServerTimeSynchronizer timeSynchronizer)
{
    protected readonly HttpClient HttpClient = httpClient;
    protected readonly ILogger Logger = logger;
    /// <summary>
    /// OffsetMs is read on each request when building the timestamp, so a changed offset applies to
    /// the next call.
    /// </summary>
    private readonly IServerTimeSynchronizer _timeSynchronizer = timeSynchronizer;

    protected abstract string MarketTypeLabel { get; }

    /// <summary>
    /// All three wrappers share one path and differ only in HTTP method; none places parameters in
    /// a body.
    /// </summary>
    protected Task<BingXApiResponse<T>> GetSigned<T>(
        string endpoint,
        IReadOnlyDictionary<string, string>? parameters,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        return SendSigned<T>(HttpMethod.Get, endpoint, parameters, credentials, cancellationToken);
    }

    protected Task<BingXApiResponse<T>> PostSigned<T>(
        string endpoint,
        IReadOnlyDictionary<string, string>? parameters,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        return SendSigned<T>(HttpMethod.Post, endpoint, parameters, credentials, cancellationToken);
    }

    protected Task<BingXApiResponse<T>> DeleteSigned<T>(
        string endpoint,
        IReadOnlyDictionary<string, string>? parameters,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        return SendSigned<T>(HttpMethod.Delete, endpoint, parameters, credentials, cancellationToken);
    }

    private async Task<BingXApiResponse<T>> SendSigned<T>(
        HttpMethod method,
        string endpoint,
        IReadOnlyDictionary<string, string>? parameters,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Checked before any timestamp or signature work, so no request is sent with invalid
        // credentials.
        if (!credentials.IsValid)
            throw new InvalidOperationException("BingX: невалидные учётные данные (пустой ключ/секрет).");

        // 1) Собираем параметры с добавленным timestamp
        var parameterDict = parameters != null 
            ? new Dictionary<string, string>(parameters) 
            : [];
        
        // Copying first leaves the caller's dictionary untouched; setting the key overwrites any
        // caller-supplied timestamp.
        parameterDict["timestamp"] = BingXSignatureHelper.GetTimestamp(_timeSynchronizer.OffsetMs);

        // 2) Канонизация без signature
        var canonical = BingXSignatureHelper.BuildCanonical(parameterDict);

        // 3) Подписываем весь params-строку в canonical-формате
        var signature = BingXSignatureHelper.CreateSignature(canonical, credentials.SecretKey);

        // Итоговый query для URL: canonical + signature (уже в canonical-формате)
        var fullQuery = canonical + "&signature=" + signature;

        Logger.LogInformation("[Service] [BingX] [{MarketType}] Signed {Method}: Endpoint={Endpoint}",
            MarketTypeLabel, method.Method, endpoint);
        Logger.LogInformation("[BXP] [BingX] [{MarketType}] {Method} {Endpoint} request: {Canonical}",
            MarketTypeLabel, method.Method, endpoint, canonical);

        // 4) Формируем запрос — подписанные параметры в URL, ничего в теле
        using var request = new HttpRequestMessage(method, endpoint + "?" + fullQuery);
        // The secret never leaves the process except through the signature, which is appended
        // after signing and so is not part of the signed string.
        request.Headers.Add("X-BX-APIKEY", credentials.ApiKey);

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so it can be logged and inspected for an API
        // code on failure.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            Logger.LogError(
                "[Service] [BingX] [{MarketType}] HTTP error ({Method} {Endpoint}): {StatusCode} {Response}",
                MarketTypeLabel, method.Method, endpoint, response.StatusCode, body);
            // If the body parses with a non-zero code, a BingXApiException is thrown from here;
            // otherwise the HttpRequestException below is thrown.
            TryThrowApiException(body);
            throw new HttpRequestException(
                $"BingX {MarketTypeLabel} API error ({method.Method} {endpoint}): {response.StatusCode} - {body}");
        }

        BingXApiResponse<T>? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<BingXApiResponse<T>>(body);
        }
        catch (JsonException ex)
        {
            var preview = body.Length > 300 ? body[..300] + "..." : body;
            Logger.LogError(ex,
                "[Service] [BingX] [{MarketType}] Ошибка десериализации ответа от {Endpoint}: {Preview}",
                MarketTypeLabel, endpoint, preview);
            throw new InvalidOperationException($"BingX: ошибка десериализации ответа от {endpoint}", ex);
        }

        // A JSON literal null deserializes without throwing, so it is checked separately.
        if (parsed == null)
            throw new InvalidOperationException($"BingX: пустой ответ от {endpoint}");

        Logger.LogInformation("[BXP] [BingX] [{MarketType}] {Endpoint} raw: {Preview}",
            MarketTypeLabel, endpoint, body.Length > 800 ? body[..800] + "..." : body);

        // A 200 status is not enough: a non-zero code still throws, with an empty message when msg
        // is absent.
        EnsureSuccess(parsed);
        return parsed;
    }

    protected static void EnsureSuccess<T>(BingXApiResponse<T> response)
    {
        if (response.Code != 0)
            throw new BingXApiException(response.Code.ToString(), response.Msg ?? string.Empty);
    }

    /// <summary>
    /// Only JsonException is caught, so the BingXApiException thrown inside escapes; a non-JSON
    /// body, a null result or code 0 returns normally.
    /// </summary>
    private static void TryThrowApiException(string json)
    {
        try
        {
            var api = JsonSerializer.Deserialize<BingXApiResponse<object>>(json);
            if (api is { Code: not 0 })
                throw new BingXApiException(api.Code.ToString(), api.Msg ?? string.Empty);
        }
        catch (JsonException)
        {
            // не смогли определить код ошибки из тела ответа
        }
    }
}
