// ============================================================================
//  File      : TradeSystem.Services/Lk/StrapiTraderDiaryClient.cs
//  Project   : TradeSystem-v001 / TradeSystem.Services
//  ---------------------------------------------------------------------------
//  Description:
//    §7.4: Traders' Diary HTTP-клиент.
//
//    Все запросы уходят на `${authBaseUrl}/api/trader-diary/...` с Strapi
//    JWT в `Authorization: Bearer <token>`. Классы ответов в DTO
//    (`DiaryTrade` / `DiaryReasonTag`) уже описаны отдельно, чтобы не дублировать
//    в копеешном HTTP-клиенте; здесь только проекция JSON-ответа в
//    каждый из этих классов.
//
//  Routes (§7.4.2):
//    POST  /api/trader-diary/{exchange}/sync                — bulk upsert
//    GET   /api/trader-diary/{exchange}/trades?...          — list
//    PATCH /api/trader-diary/{exchange}/trades/{id}         — partial update
//    GET   /api/trader-diary/reasons                        — list
//    POST  /api/trader-diary/reasons                        — create
//
//  Spec      : spec_step_07.md §7.4.2
// ============================================================================

using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Logging;

using TradeSystem.Abstractions.Lk;

namespace TradeSystem.Services.Lk;

/// <summary>
/// Implements ITraderDiaryClient over HTTP. Each public method builds an authenticated request with
/// BuildRequest, sends it, and passes the response through EnsureOk, so a failure status throws
/// before any parsing. It then logs the body with LogMetricsRequest and projects the JSON into the
/// shared DTOs.
/// </summary>
public sealed class StrapiTraderDiaryClient : ITraderDiaryClient
{
    /// <summary>
    /// Injected and never disposed here. Paths from BuildRequest are relative, so they resolve
    /// against this client's BaseAddress.
    /// </summary>
    private readonly System.Net.Http.HttpClient              _http;
    /// <summary>
    /// Read on every request, so a token replaced in the session is picked up by the next call
    /// without rebuilding this client.
    /// </summary>
    private readonly ILkSession                              _session;
    private readonly ILogger<StrapiTraderDiaryClient>        _logger;

    /// <summary>Опции чтения: числа принимаются также в виде строк.</summary>
    private static readonly JsonSerializerOptions _readJsonOpts = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Web defaults give camelCase names. Omitting nulls means an unset SyncRequestBody range, or a
    /// field left null in DiaryEditFields, is absent from the JSON body rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions _writeJsonOpts = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public StrapiTraderDiaryClient(
        System.Net.Http.HttpClient http,
        ILkSession session,
        ILogger<StrapiTraderDiaryClient> logger)
    {
        _http           = http;
        _session        = session;
        _logger         = logger;
    }

    // ============================================================
    // §1. GetTradesAsync — список сделок. Контроллер возвращает
    //     { ok: true, data: { list, total, page, pageSize } }.
    // ============================================================
    public async Task<DiaryTradesPage> GetTradesAsync(
        string exchange, DiaryTradeFilter filter, CancellationToken cancellationToken = default)
    {
        // Query parameters come from the filter. The exchange segment is normalised, so an
        // unsupported exchange throws ArgumentException before anything is sent.
        string query = BuildTradesQuery(filter);
        using HttpRequestMessage request = BuildRequest(HttpMethod.Get,
            "/api/trader-diary/" + NormalizeExchange(exchange) + "/trades" + query);
        using HttpResponseMessage resp = await _http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws here, so the parsing below only ever sees successful bodies.
        await EnsureOk(resp, "GetTradesAsync", cancellationToken).ConfigureAwait(false);

        string                body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        LogMetricsRequest("GetTradesAsync", body);
        // Unlike UpdateAsync, a body that is not valid JSON is not caught, and the JsonException
        // reaches the caller. A literal "null" body gives a null envelope and falls through to the
        // defaults below.
        DiaryTradesEnvelope?  env  = JsonSerializer.Deserialize<DiaryTradesEnvelope>(body, _readJsonOpts);
        DiaryTradesListPayload? payload = env?.Data;
        // If the envelope or its data is missing, the result is an empty list, a total of 0, and
        // page and pageSize echoed from the filter. When data exists but lacks "page", the int
        // property stays 0, so the filter is not used then.
        return new DiaryTradesPage
        {
            List     = payload?.List     ?? new List<DiaryTrade>(),
            Total    = payload?.Total    ?? 0,
            Page     = payload?.Page     ?? filter.Page,
            PageSize = payload?.PageSize ?? filter.PageSize,
        };
    }

    // ============================================================
    // §2. SyncAsync — bulk push. Возвращает void: ошибки проходят через
    //     HttpRequestException, чтобы клиент мог решить: прерывать
    //     ли вторую биржу. Strapi может вернуть `{ ok: true }` без данных.
    // ============================================================
    /// <summary>Синхронизация сделок в БД Strapi.</summary>
    /// <param name="exchange">Площадка: <see cref="LkExchangeCodes.Crypto"/> или <see cref="LkExchangeCodes.Stock"/>.</param>
    /// <param name="startTimeMs">Нижняя граница диапазона сделок (Unix-ms). Диапазон передаётся, только если заданы обе границы.</param>
    /// <param name="endTimeMs">Верхняя граница диапазона сделок (Unix-ms). Диапазон передаётся, только если заданы обе границы.</param>
    /// <param name="cancellationToken">Отмена.</param>
    public async Task SyncAsync(string exchange, long? startTimeMs, long? endTimeMs, CancellationToken cancellationToken = default)
    {
        var payload = new SyncRequestBody();
        // The range is sent only when both bounds are set. With just startTimeMs = 1000, both
        // properties stay null and, via _writeJsonOpts, the body is serialised as {}.
        if (startTimeMs.HasValue && endTimeMs.HasValue)
        {
            payload.StartTime = startTimeMs.Value;
            payload.EndTime   = endTimeMs.Value;
        }
        using HttpRequestMessage request = BuildRequest(HttpMethod.Post,
            "/api/trader-diary/" + NormalizeExchange(exchange) + "/sync");
        request.Content = System.Net.Http.Json.JsonContent.Create(payload, options: _writeJsonOpts);

        using HttpResponseMessage resp = await _http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureOk(resp, "SyncAsync", cancellationToken).ConfigureAwait(false);

        // The response body is read only for logging; SyncAsync returns nothing from it.
        string body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        LogMetricsRequest("SyncAsync", body);
    }

    // ============================================================
    // §3. UpdateAsync — партиальное обновление одной записи.
    // ============================================================
    public async Task<DiaryTrade?> UpdateAsync(
        string exchange, string id, DiaryEditFields fields, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = BuildRequest(HttpMethod.Patch,
            "/api/trader-diary/" + NormalizeExchange(exchange) + "/trades/" + Uri.EscapeDataString(id));
        // Only non-null members of fields are serialised, which is what keeps the PATCH partial.
        request.Content = System.Net.Http.Json.JsonContent.Create(fields, options: _writeJsonOpts);

        using HttpResponseMessage resp = await _http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // HTTP failures still throw from EnsureOk. Only the parsing below is shielded.
        await EnsureOk(resp, "UpdateAsync", cancellationToken).ConfigureAwait(false);

        string body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        LogMetricsRequest("UpdateAsync", body);
        // Any deserialisation failure yields null, so a caller cannot tell an unparseable success
        // body from a response without "data".
        try
        {
            DiaryTradeEnvelope? env = JsonSerializer.Deserialize<DiaryTradeEnvelope>(body, _readJsonOpts);
            return env?.Data;
        }
        catch
        {
            return null;
        }
    }

    // ============================================================
    // §4. GetReasonsAsync — справочник причин.
    //     Ответ: массив или {data: [{id,name,type},...]}.
    // ============================================================
    public async Task<IReadOnlyList<DiaryReasonTag>> GetReasonsAsync(
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = BuildRequest(HttpMethod.Get, "/api/trader-diary/reasons");
        using HttpResponseMessage resp = await _http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureOk(resp, "GetReasonsAsync", cancellationToken).ConfigureAwait(false);

        string body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        LogMetricsRequest("GetReasonsAsync", body);
        // Accepts both a bare array and a { data: [...] } wrapper. Parse problems become an empty
        // list rather than an exception.
        return ParseReasonsEnvelopeExtended(body);
    }

    // ============================================================
    // §5. CreateReasonAsync — добавление новой причины.
    // ============================================================
    public async Task<DiaryReasonTag?> CreateReasonAsync(
        string name, DiaryReasonType type, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = BuildRequest(HttpMethod.Post, "/api/trader-diary/reasons");
        // Every type other than DiaryReasonType.Exit is sent as "entry".
        var body = new CreateReasonEnvelope
        {
            Name = name,
            Type = type == DiaryReasonType.Exit ? "exit" : "entry",
        };
        request.Content = System.Net.Http.Json.JsonContent.Create(body, options: _writeJsonOpts);

        using HttpResponseMessage resp = await _http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureOk(resp, "CreateReasonAsync", cancellationToken).ConfigureAwait(false);
        string respBody = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        LogMetricsRequest("CreateReasonAsync", respBody);
        // Returns null when the response holds no usable object or its id is 0, even though the
        // POST itself succeeded.
        return ExtractReasonTag(respBody);
    }

    // ============================================================
    // Helpers
    // ============================================================

    /// <summary>Формирует HttpRequestMessage с Authorization Bearer
    /// (Strapi JWT из <c>ILkSession.Token</c>).</summary>
    private HttpRequestMessage BuildRequest(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, path);
        // The token is checked when the request is built, so a missing sign-in fails with
        // InvalidOperationException before any network call.
        string? token = _session.Token;
        if (string.IsNullOrEmpty(token))
        {
            throw new InvalidOperationException("LkSession.Token is empty; sign in first");
        }
        req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    /// <summary>При 401 выдаём <see cref="LkUnauthorizedException"/>,
    /// при прочих ошибках — <see cref="HttpRequestException"/>.</summary>
    private async Task EnsureOk(
        HttpResponseMessage resp, string operation, CancellationToken cancellationToken)
    {
        // On success the body is left unread, so callers can still read it afterwards.
        if (resp.IsSuccessStatusCode)
        {
            return;
        }

        string body;
        // The body is read only to enrich the warning. A read failure is swallowed so that the
        // status-based exception below is still the one thrown.
        try
        {
            body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            body = string.Empty;
        }

        _logger.LogWarning(
            "Strapi {Op} → HTTP {Status} :: {Body}",
            operation, (int)resp.StatusCode, Truncate(body));

        // A 401 gets its own exception type so callers can tell an expired or invalid session
        // apart from other failures. Every other non-success status becomes HttpRequestException
        // carrying the numeric code.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new LkUnauthorizedException($"{operation} → HTTP 401");
        }

        throw new HttpRequestException($"{operation} → HTTP {(int)resp.StatusCode}");
    }

    /// <summary>
    /// Caps logged error bodies at 300 characters: a 1000-character body logs only its first 300.
    /// </summary>
    private static string Truncate(string s)
    {
        if (s.Length <= 300)
        {
            return s;
        }
        return s.Substring(0, 300);
    }

    /// <summary>
    /// Пишет в журнал (LOG) ответ сервера Strapi для указанной операции;
    /// тело ответа обрезается до 4000 символов.
    /// </summary>
    private void LogMetricsRequest(string operation, string body)
    {
        // An empty or null body is logged as a placeholder. A 5000-character body logs its first
        // 4000 characters followed by the truncation marker.
        var safeBody = string.IsNullOrEmpty(body)
            ? "(пусто)"
            : (body.Length > 4000 ? body.Substring(0, 4000) + "…[truncated]" : body);
        // Logged at Information level for every successful call, with the operation name filling
        // the first placeholder and the capped body the second.
        _logger.LogInformation(
            "[DiarySync][Request] GET /api/trader-diary/trades?&{Exchange}&{Body}",
            operation, safeBody);
    }

    /// <summary>Нормализует значения площадки (trim + нижний регистр).
    /// Допустимые коды: <c>crypto</c> и <c>stock</c> (через <see cref="LkExchangeCodes"/>),
    /// а также <c>binance</c> и <c>all</c>; иначе — исключение.</summary>
    private static string NormalizeExchange(string? value)
    {
        // A null input stays null, matches no case, and ends in the ArgumentException. For
        // example, " ALL " becomes "all". Matching against the LkExchangeCodes constants works
        // only if they are lowercase.
        var n = value?.Trim().ToLowerInvariant();
        if (n == LkExchangeCodes.Stock)
        {
            return LkExchangeCodes.Stock;
        }
        if (n == LkExchangeCodes.Crypto)
        {
            return LkExchangeCodes.Crypto;
        }
        if (n == "binance")
        {
            return "binance";
        }
        if (n == "all")
        {
            return "all";
        }
        // Any other code rejects the call before a request is built.
        throw new ArgumentException($"Unsupported exchange: {value}", nameof(value));
    }

    /// <summary>
    /// Строит строку запроса фильтрации сделок для
    /// <c>GET /trades</c>: <c>?param=value&amp;...</c> или пустую строку.
    /// </summary>
    private static string BuildTradesQuery(DiaryTradeFilter f)
    {
        // Parameters are appended in a fixed order. A filter with StartTimeMs = 1000, Symbol "
        // BTCUSDT ", Page = 1 and PageSize = 50 yields
        // "?startTime=1000&symbol=BTCUSDT&page=1&pageSize=50".
        var parts = new List<string>();
        if (f.StartTimeMs.HasValue)
        {
            // Invariant culture keeps the numbers free of locale-specific formatting.
            parts.Add("startTime=" + f.StartTimeMs.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (f.EndTimeMs.HasValue)
        {
            parts.Add("endTime=" + f.EndTimeMs.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrWhiteSpace(f.Symbol))
        {
            // Symbol is trimmed before escaping; side, profitability and sort are escaped without
            // trimming.
            parts.Add("symbol="  + Uri.EscapeDataString(f.Symbol!.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(f.Side))
        {
            parts.Add("side="    + Uri.EscapeDataString(f.Side));
        }
        if (!string.IsNullOrWhiteSpace(f.Profitability))
        {
            parts.Add("profitability=" + Uri.EscapeDataString(f.Profitability));
        }
        // Page and pageSize are added unconditionally, so the query always carries paging.
        parts.Add("page="     + f.Page.ToString(System.Globalization.CultureInfo.InvariantCulture));
        parts.Add("pageSize=" + f.PageSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(f.Sort))
        {
            parts.Add("sort="    + Uri.EscapeDataString(f.Sort));
        }

        return parts.Count == 0
            ? string.Empty
            : "?" + string.Join("&", parts);
    }

    /// <summary>Извлекает тег причины из ответа на создание причины.
    /// Поддерживается как голый объект, так и обёрнутый в <c>data</c>
    /// (объект или массив).</summary>
    private DiaryReasonTag? ExtractReasonTag(string? body)
    {
        // Empty or whitespace bodies mean no tag, without attempting a parse.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;

            // Unwraps a { data: ... } envelope. A bare object or array is used as is.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("data", out JsonElement data))
            {
                root = data;
            }
            // For an array, only the first element is used. An empty array leaves item as default
            // (Undefined), which the object check below turns into null.
            if (root.ValueKind == JsonValueKind.Array)
            {
                // Берём первый элемент массива.
                JsonElement item = default;
                foreach (JsonElement candidate in root.EnumerateArray())
                {
                    item = candidate;
                    break;
                }
                root = item;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var tag = JsonSerializer.Deserialize<DiaryReasonTag>(root, _readJsonOpts);
            // An id of 0 is treated as missing, matching the filter in
            // ParseReasonsEnvelopeExtended.
            return tag != null && tag.Id != 0 ? tag : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse POST /importPnlReason response");
            return null;
        }
    }

    /// <summary>§7.4.3: парсит список причин (массив или <c>{ data: [...] }</c>).</summary>
    private IReadOnlyList<DiaryReasonTag> ParseReasonsEnvelopeExtended(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return Array.Empty<DiaryReasonTag>();
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;

            // A root that is neither array nor object, such as "42", makes TryGetProperty throw
            // InvalidOperationException. That exception is caught below and yields an empty list.
            JsonElement listNode = root.ValueKind == JsonValueKind.Array
                ? root
                : (root.TryGetProperty("data", out JsonElement arr) ? arr : default);

            if (listNode.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<DiaryReasonTag>();
            }

            var result = new List<DiaryReasonTag>();
            // Entries whose id is 0 are skipped. A single element that fails to deserialise aborts
            // the whole list through the catch, rather than dropping just that element.
            foreach (JsonElement el in listNode.EnumerateArray())
            {
                var tag = JsonSerializer.Deserialize<DiaryReasonTag>(el, _readJsonOpts);
                if (tag != null && tag.Id != 0)
                {
                    result.Add(tag);
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse /api/trader-diary/reasons response");
            return Array.Empty<DiaryReasonTag>();
        }
    }

    // ============================================================
    // Wire DTOs (envelope-задел).
    // ============================================================

    private sealed class SyncRequestBody
    {
        /// <summary>
        /// Nullable so that, with _writeJsonOpts, an absent range leaves out both keys instead of
        /// sending zeros.
        /// </summary>
        [JsonPropertyName("startTime")]
        public long? StartTime { get; set; }

        [JsonPropertyName("endTime")]
        public long? EndTime { get; set; }
    }

    /// <summary>
    /// The top-level "ok" flag is not mapped, and only "data" is read.
    /// </summary>
    private sealed class DiaryTradesEnvelope
    {
        [JsonPropertyName("data")]
        public DiaryTradesListPayload? Data { get; set; }
    }

    /// <summary>Strapi-контроллер <c>diaryTrades</c> возвращает
    /// <c>{ ok, data: { list, total, page, pageSize } }</c>;
    /// загрузчик парсит внутренний DTO.</summary>
    private sealed class DiaryTradesListPayload
    {
        /// <summary>
        /// Initialised so that a payload without "list" deserialises to an empty list. An explicit
        /// null is still covered by the fallback in GetTradesAsync.
        /// </summary>
        [JsonPropertyName("list")]
        public List<DiaryTrade> List { get; set; } = new();

        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("pageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Wraps the single trade returned by the PATCH response under "data".
    /// </summary>
    private sealed class DiaryTradeEnvelope
    {
        [JsonPropertyName("data")]
        public DiaryTrade? Data { get; set; }
    }

    /// <summary>
    /// Request body for creating a reason. Type carries the lowercase wire string chosen in
    /// CreateReasonAsync, not the enum value.
    /// </summary>
    private sealed class CreateReasonEnvelope
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }
    }

}
