/*
 * Logs in by posting the identifier and password to a fixed path on the injected HttpClient,
 * resolved against that client's base address. Every outcome becomes an LkLoginResult rather than
 * an exception. A success status with a non-empty jwt yields Ok. Any other status is mapped to
 * Failed using the name and message from the JSON error body, with localized fallbacks. Any
 * exception during the call ends as a generic network failure.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Lk;

namespace TradeSystem.Services.Lk;

/// <summary>
/// <see cref="ILkAuthClient"/> поверх strapi-плагина users-permissions.
/// Кидает наружу только бизнес-отказы как <see cref="LkLoginResult.Failed"/>; сеть/таймаут/
/// десериализация ловятся и логируются, в результат уходит понятная строка.
/// </summary>
public sealed class StrapiLkAuthClient : ILkAuthClient
{
    private readonly HttpClient _http;
    private readonly ILogger<StrapiLkAuthClient> _logger;

    /// <summary>Фиксированный путь плагина users-permissions — не конфигурируется.</summary>
    private const string LoginPath = "/api/auth/local";

    /// <summary>
    /// Web defaults make property matching case-insensitive. The JsonPropertyName attributes below
    /// pin the exact wire names anyway.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public StrapiLkAuthClient(HttpClient http, ILogger<StrapiLkAuthClient> logger)
    {
        _http   = http;
        _logger = logger;
    }

    public async Task<LkLoginResult> LoginAsync(string identifier, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var body = new LoginBody { Identifier = identifier, Password = password };
            // The response is disposed when the method exits, after its content has been read on
            // every path.
            using var resp = await _http.PostAsJsonAsync(LoginPath, body, JsonOpts, cancellationToken).ConfigureAwait(false);

            if (resp.IsSuccessStatusCode)
            {
                var parsed = await resp.Content.ReadFromJsonAsync<LoginOkBody>(JsonOpts, cancellationToken).ConfigureAwait(false);
                // A 2xx answer whose body is null or has no jwt is still reported as a failed
                // login, never as Ok with an empty token.
                if (parsed is null || string.IsNullOrEmpty(parsed.Jwt))
                    return LkLoginResult.Failed(TradeSystem.Terminal.L.S.LkErrBadAuth, TradeSystem.Terminal.L.S.LkNoToken);

                _logger.LogInformation(TradeSystem.Terminal.L.S.LkLogLoginOk, identifier);
                return LkLoginResult.Ok(parsed.Jwt);
            }

            // strapi-ошибка: {"data":null,"error":{"status":400,"name":"ValidationError","message":"…"}}
            var err = await ReadErrorAsync(resp, cancellationToken).ConfigureAwait(false);
            // Fallbacks apply when the error body is missing or unparseable. For example, a 503
            // with an HTML body makes ReadErrorAsync return null, so name becomes LkErrHttp and
            // the message is formatted from 503.
            var name    = err?.Error?.Name    ?? TradeSystem.Terminal.L.S.LkErrHttp;
            var message = err?.Error?.Message ?? TradeSystem.Terminal.L.S.LkHttpFormat(((int)resp.StatusCode));
            _logger.LogWarning(TradeSystem.Terminal.L.S.LkLogLoginFail, name, message);
            return LkLoginResult.Failed(name, message);
        }
        catch (Exception ex)
        {
            // This catch also takes cancellation, timeouts and JSON errors in the success body, so
            // callers see them as the network failure text.
            _logger.LogError(ex, TradeSystem.Terminal.L.S.LkLogLoginErr);
            return LkLoginResult.Failed(TradeSystem.Terminal.L.S.LkErrNetwork, TradeSystem.Terminal.L.S.LkNetMessage);
        }
    }

    private async Task<StrapiErrorBody?> ReadErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any read or parse error yields null instead of propagating, which lets LoginAsync fall
        // back to the status-code message.
        try { return await resp.Content.ReadFromJsonAsync<StrapiErrorBody>(JsonOpts, ct).ConfigureAwait(false); }
        catch { return null; }
    }

    // -- тела запроса/ответов (форматы strapi users-permissions) ----------------

    private sealed class LoginBody
    {
        [JsonPropertyName("identifier")] public string Identifier { get; set; } = string.Empty;
        [JsonPropertyName("password")]   public string Password   { get; set; } = string.Empty;
    }

    private sealed class LoginOkBody
    {
        [JsonPropertyName("jwt")] public string? Jwt { get; set; }
    }

    private sealed class StrapiErrorBody
    {
        [JsonPropertyName("error")] public StrapiError? Error { get; set; }
    }

    private sealed class StrapiError
    {
        [JsonPropertyName("status")]  public int     Status  { get; set; }
        [JsonPropertyName("name")]    public string? Name    { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
