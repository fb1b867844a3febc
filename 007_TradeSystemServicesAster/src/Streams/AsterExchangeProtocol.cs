/*
 * Implements the Aster WebSocket protocol as one shared instance. It turns stream lists into
 * SUBSCRIBE/UNSUBSCRIBE JSON commands of at most 100 streams each, joins streams into a
 * combined-stream URL, and maps each incoming text frame to a stream name plus the JSON payload to
 * route. Combined frames carry their stream name directly, while raw single-stream frames get a
 * name rebuilt from their event type and symbol. Binary frames yield nothing, no ping message is
 * produced, and no text counts as a pong.
 */
using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;

namespace TradeSystem.Services.Aster.Streams;

/// <summary>
/// Протокол WebSocket Aster: JSON-команды <c>SUBSCRIBE</c> / <c>UNSUBSCRIBE</c> (свои id), "голые" стрим-пути для combined-URL без префикса <c>streams=</c>.
/// </summary>
public sealed class AsterExchangeProtocol : IExchangeProtocol
{
    /// <summary>Синглтон протокола Aster.</summary>
    public static readonly AsterExchangeProtocol Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only object of this type.
    /// </summary>
    private AsterExchangeProtocol()
    {
    }

    /// <inheritdoc />
    public string ExchangeId => "aster";

    /// <inheritdoc />
    public int MaxStreamsPerConnection => 200;

    /// <inheritdoc />
    public int MaxStreamsPerSubscribeMessage => 100;

    /// <inheritdoc />
    public int MaxStreamsPerCombinedUrl => 100;

    /// <inheritdoc />
    public IReadOnlyList<string> CreateSubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        => CreateMethodMessages("SUBSCRIBE", streams, nextRequestId);

    /// <inheritdoc />
    public IReadOnlyList<string> CreateUnsubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        => CreateMethodMessages("UNSUBSCRIBE", streams, nextRequestId);

    /// <summary>
    /// Cuts streams into chunks of MaxStreamsPerSubscribeMessage and draws one request id per
    /// chunk: 250 streams give messages of 100, 100 and 50 with three ids, while an empty
    /// collection returns at once and draws none.
    /// </summary>
    private IReadOnlyList<string> CreateMethodMessages(string method, IReadOnlyCollection<string> streams, Func<int> nextRequestId)
    {
        if (streams.Count == 0)
            return Array.Empty<string>();

        var chunkSize = MaxStreamsPerSubscribeMessage;
        var messages = new List<string>();
        var batch = new List<string>(chunkSize);

        foreach (var stream in streams)
        {
            batch.Add(stream);
            if (batch.Count >= chunkSize)
            {
                messages.Add(BuildMessage(method, batch, nextRequestId()));
                // The batch can be reused because BuildMessage has already copied its names into a
                // string.
                batch.Clear();
            }
        }

        if (batch.Count > 0)
            messages.Add(BuildMessage(method, batch, nextRequestId()));

        return messages;
    }

    /// <summary>
    /// Writes the JSON by hand, e.g.
    /// {"method":"SUBSCRIBE","params":["btcusdt@aggTrade","ethusdt@trade"],"id":7}; names are
    /// placed between quotes without escaping, so they must not contain quotes or backslashes.
    /// </summary>
    private static string BuildMessage(string method, List<string> streams, int id)
    {
        var sb = new StringBuilder();
        sb.Append("{\"method\":\"").Append(method).Append("\",\"params\":[");
        for (var i = 0; i < streams.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            sb.Append('"').Append(streams[i]).Append('"');
        }

        sb.Append("],\"id\":").Append(id).Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams)
    {
        if (streams.Count == 0)
            return null;

        // Trailing slashes are trimmed and names joined with '/', so streams a and b give
        // baseUrl?streams=a/b; MaxStreamsPerCombinedUrl is not enforced here.
        return baseUrl.TrimEnd('/') + "?streams=" + string.Join('/', streams);
    }

    /// <inheritdoc />
    public (string? streamName, string? jsonPayload) ParseTextMessage(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, null);

            // Combined: {"stream":"btcusdt@aggTrade","data":{...}}
            if (root.TryGetProperty("stream", out var streamEl) && root.TryGetProperty("data", out var dataEl))
            {
                var streamName = streamEl.GetString();
                if (streamName is null)
                    return (null, null);
                // Only the raw text of data is returned, without the stream/data wrapper.
                return (streamName, dataEl.GetRawText());
            }

            // Single-stream raw: body важен, stream — из event type и символа.
            if (root.TryGetProperty("e", out var eventTypeEl)
                && root.TryGetProperty("s", out var symbolEl))
            {
                var eventType = eventTypeEl.GetString();
                var symbol = symbolEl.GetString()?.ToLowerInvariant();
                if (eventType is null || symbol is null)
                    return (null, null);

                // For a raw message the name is rebuilt from "e" and a lowercased "s", so it may
                // not match the subscribed name: depth always becomes "@100ms". A kline takes its
                // interval from "k.i".
                var suffix = MapEventTypeToStreamSuffix(eventType);
                if (eventType == "kline" && root.TryGetProperty("k", out var klineEl)
                    && klineEl.ValueKind == JsonValueKind.Object
                    && klineEl.TryGetProperty("i", out var intervalEl)
                    && intervalEl.ValueKind == JsonValueKind.String)
                    suffix += "_" + intervalEl.GetString();
                // For example e "kline", s "BTCUSDT" and k.i "1m" give "btcusdt@kline_1m".
                var stream = symbol + "@" + suffix;
                // Unlike the combined branch, the whole message is returned as the payload.
                return (stream, text);
            }

            // Objects with neither shape, such as {"result":null,"id":1}, are not routed.
            return (null, null);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <inheritdoc />
    public (string? streamName, string? jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes) => (null, null);

    /// <inheritdoc />
    public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(200);

    /// <inheritdoc />
    public string? CreatePingMessage() => null;

    /// <inheritdoc />
    public TimeSpan PingInterval => TimeSpan.Zero;

    /// <inheritdoc />
    public bool IsPongMessage(string text) => false;

    /// <inheritdoc />
    public string? GetSystemMessageError(string decodedText)
    {
        try
        {
            using var doc = JsonDocument.Parse(decodedText);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Reports an error only when both keys exist; code is kept as raw JSON, so
            // {"code":-1,"msg":"bad"} gives "code=-1 msg=bad".
            if (root.TryGetProperty("code", out var codeEl) && root.TryGetProperty("msg", out var msgEl))
                return $"code={codeEl.GetRawText()} msg={msgEl.GetString()}";

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unknown event types pass through unchanged, so an event "foo" for BTCUSDT becomes
    /// "btcusdt@foo"; 24hrTicker and markPriceUpdate map to the shorter names ticker and markPrice.
    /// </summary>
    private static string MapEventTypeToStreamSuffix(string eventType) =>
        eventType switch
        {
            "depthUpdate" => "depth@100ms",
            "aggTrade" => "aggTrade",
            "trade" => "trade",
            "kline" => "kline",
            "24hrTicker" => "ticker",
            "24hrMiniTicker" => "miniTicker",
            "bookTicker" => "bookTicker",
            "forceOrder" => "forceOrder",
            "markPriceUpdate" => "markPrice",
            _ => eventType
        };
}
