using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.Streams;

/// <summary>
/// Протокол WebSocket для BingX.
///
/// Подписка выполняется сообщением вида
/// <c>{"id":"&lt;id&gt;","reqType":"sub","dataType":"&lt;stream&gt;"}</c>.
///
/// Сообщения с данными содержат поля <c>dataType</c> и <c>data</c>.
/// Бинарные фреймы сжаты GZIP и разворачиваются через BingXWsCodec.
/// </summary>
public sealed class BingXExchangeProtocol : IExchangeProtocol
{
    /// <summary>Одиночный singleton — протокол не хранит per-client состояния.</summary>
    public static readonly BingXExchangeProtocol Instance = new();

    private BingXExchangeProtocol()
    {
    }

    public string ExchangeId => "bingx";

    /// <summary>Максимум потоков на одно соединение.</summary>
    public int MaxStreamsPerConnection => 200;

    /// <summary>
    /// Одно сообщение sub содержит одно имя dataType.
    /// </summary>
    public int MaxStreamsPerSubscribeMessage => 1;

    /// <summary>0 — combined URL не поддерживается.</summary>
    public int MaxStreamsPerCombinedUrl => 0;

    /// <summary>Не более 10 сообщений подписки в секунду.</summary>
    public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Собирает: {"id":"&lt;id&gt;","reqType":"sub","dataType":"&lt;stream&gt;"}.
    /// </summary>
    public IReadOnlyList<string> CreateSubscribeMessages(
        IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        => CreateReqMessages("sub", streams, nextRequestId);

    /// <summary>Зеркальное сообщение "unsub".</summary>
    public IReadOnlyList<string> CreateUnsubscribeMessages(
        IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        => CreateReqMessages("unsub", streams, nextRequestId);

    private static IReadOnlyList<string> CreateReqMessages(
        string reqType, IReadOnlyCollection<string> streams, Func<int> nextRequestId)
    {
        // With no streams, an empty array is returned and nextRequestId is never called, so no ids
        // are used up.
        if (streams.Count == 0) return Array.Empty<string>();

        var result = new List<string>(streams.Count);
        foreach (var stream in streams)
        {
            // Each stream gets its own message and its own id, in line with
            // MaxStreamsPerSubscribeMessage being 1.
            result.Add(BuildMessage(reqType, stream, nextRequestId()));
        }
        return result;
    }

    private static string BuildMessage(string reqType, string dataType, int id)
    {
        // id передаётся строкой.
        var sb = new StringBuilder(dataType.Length + 48);
        // dataType and reqType are inserted without JSON escaping, so a stream name containing a
        // quote or backslash would produce invalid JSON.
        sb.Append("{\"id\":\"").Append(id)
          .Append("\",\"reqType\":\"").Append(reqType)
          .Append("\",\"dataType\":\"").Append(dataType)
          .Append("\"}");
        return sb.ToString();
    }

    /// <summary>
    /// Combined URL не поддерживается — всегда null.
    /// </summary>
    public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams)
        => null;

    /// <summary>
    /// Извлекает dataType и исходный JSON сообщения с данными.
    /// </summary>
    public (string? streamName, string jsonPayload) ParseTextMessage(string text)
        => ExtractDataMessage(text);

    /// <summary>
    /// GZIP-фрейм разворачивается и разбирается как текстовое сообщение.
    /// </summary>
    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes)
    {
        var json = BingXWsCodec.TryDecompress(bytes);
        // A frame that does not decompress is dropped as (null, null) rather than raising an
        // error.
        return json is null ? (null, null) : ExtractDataMessage(json);
    }

    private static (string? streamName, string jsonPayload) ExtractDataMessage(string text)
    {
        // Heartbeats are filtered out before parsing so they are never passed on as data; they are
        // answered through GetHeartbeatReply instead.
        if (IsHeartbeat(text)) return (null, null);

        try
        {
            using var json = JsonDocument.Parse(text);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return (null, null);
            if (!json.RootElement.TryGetProperty("dataType", out var dataType)
                || dataType.ValueKind != JsonValueKind.String)
                return (null, null);

            var dataTypeName = dataType.GetString();
            if (string.IsNullOrEmpty(dataTypeName)) return (null, null);

            // ACK и ошибочные конверты без поля data в поток не передаются.
            if (!json.RootElement.TryGetProperty("data", out _)) return (null, null);

            // The whole original text is returned, not just the data element, so consumers must
            // unwrap data themselves.
            return (dataTypeName, text);
        }
        catch (JsonException)
        {
            // Malformed JSON is dropped quietly, so a single bad frame does not break the receive
            // loop.
            return (null, null);
        }
    }

    // --- Heartbeat ---

    /// <summary>
    /// Клиент сам пинги не отправляет — только отвечает на пинги сервера
    /// (см. GetHeartbeatReply).
    /// </summary>
    public string? CreatePingMessage() => null;

    /// <summary>0 — отключено. Регулярный цикл отправки пингов не запускается.</summary>
    public TimeSpan PingInterval => TimeSpan.Zero;

    /// <summary>
    /// Pong-сообщения от сервера не ожидаются.
    /// </summary>
    public bool IsPongMessage(string text) => false;

    /// <summary>
    /// Ответ на heartbeat сервера: текстовый "Ping" — ответ "Pong";
    /// JSON-пинг {"ping":"hash"} (в т.ч. в GZIP) — ответ {"pong":"hash","time":"..."}.
    /// </summary>
    public string? GetHeartbeatReply(ReadOnlyMemory<byte> rawBytes, string? decodedText)
    {
        // Текст берётся из decodedText, иначе разворачивается GZIP из rawBytes.
        var text = decodedText ?? BingXWsCodec.TryDecompress(rawBytes);
        if (text is null) return null;

        // Trimming lets a "Ping" with surrounding whitespace or a trailing newline still match.
        var trimmed = text.Trim();

        // Текстовый пинг: "Ping".
        if (trimmed.Equals("Ping", StringComparison.Ordinal) ||
            trimmed.Equals("ping", StringComparison.Ordinal))
        {
            return "Pong";
        }

        // JSON-пинг: {"ping":"hash"}.
        if (trimmed.Length > 0 && trimmed[0] == '{'
            && trimmed.Contains("ping", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var json = JsonDocument.Parse(trimmed);
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("ping", out var pingEl))
                {
                    // ToString returns the raw value of the ping field whatever its JSON type, and
                    // it is echoed back as a string.
                    var call = pingEl.ToString();
                    var timeStr = json.RootElement.TryGetProperty("time", out var timeEl)
                        ? timeEl.ToString()
                        : string.Empty;

                    var reply = new StringBuilder(call.Length + timeStr.Length + 32);
                    reply.Append("{\"pong\":\"").Append(call).Append('"');
                    // time is echoed only when the ping carried one; otherwise the reply has just
                    // the pong field.
                    if (timeStr.Length > 0) reply.Append(",\"time\":\"").Append(timeStr).Append('"');
                    reply.Append('}');
                    return reply.ToString();
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Heartbeat BingX бывает двух форматов:
    /// - <c>Ping</c> — простая строка.
    /// - JSON с полем "ping" без "dataType".
    /// </summary>
    private static bool IsHeartbeat(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Equals("Ping", StringComparison.Ordinal) ||
            trimmed.Equals("ping", StringComparison.Ordinal))
        {
            return true;
        }

        // Both checks match the quoted key names, so a data message that merely mentions "ping"
        // somewhere in its payload still counts as data because it has dataType.
        return trimmed.Length > 0 && trimmed[0] == '{'
               && trimmed.Contains("\"ping\"", StringComparison.OrdinalIgnoreCase)
               && !trimmed.Contains("\"dataType\"", StringComparison.OrdinalIgnoreCase);
    }
}
