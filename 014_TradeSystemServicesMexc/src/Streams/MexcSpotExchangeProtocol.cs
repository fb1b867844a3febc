using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.Mexc.Proto;

namespace TradeSystem.Services.Mexc.Streams;

/// <summary>
/// Wire format for MEXC v3 spot websocket.
///
/// Shape (text, plain JSON only — protobuf flows through <see cref="ParseBinaryMessage"/>):
/// <code>
/// Subscribe / Unsubscribe (size ≤ <see cref="MaxStreamsPerSubscribeMessage"/>):
///   {"method":"SUBSCRIPTION","params":["spot@public.aggre.deals.v3.api.pb@100ms@BTCUSDT", ...]}
///   {"method":"UNSUBSCRIPTION","params":["..."]}
///
/// Ping:
///   {"method":"PING"}
///
/// Push frames are protobuf-encoded PushDataV3ApiWrapper.
/// </code>
///
/// Notes:
/// <list type="bullet">
///   <item>Subscribe / unsubscribe are chunked at <see cref="MaxStreamsPerSubscribeMessage"/> = 30
///         per message.</item>
///   <item>Spot has no URL-based multiplex — every connection must subscribe in-band.</item>
/// </list>
/// </summary>
public sealed class MexcSpotExchangeProtocol : IExchangeProtocol
{
    public static readonly MexcSpotExchangeProtocol Instance = new();

    private MexcSpotExchangeProtocol() { }

    public string ExchangeId => "mexc";

    /// <summary>
    /// The per-connection limit equals the per-message limit, so one connection's streams fit in a
    /// single subscribe frame.
    /// </summary>
    public int MaxStreamsPerConnection => 30;
    public int MaxStreamsPerSubscribeMessage => 30;
    public int MaxStreamsPerCombinedUrl => 0; // no URL combination

    public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(250);

    public IReadOnlyList<string> CreateSubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
        => ChunkAndRender("SUBSCRIPTION", streams);

    public IReadOnlyList<string> CreateUnsubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
        => ChunkAndRender("UNSUBSCRIPTION", streams);

    private IReadOnlyList<string> ChunkAndRender(string verb, IReadOnlyCollection<string> streams)
    {
        if (streams.Count == 0) return Array.Empty<string>();

        var chunkSize = MaxStreamsPerSubscribeMessage;
        var messages  = new List<string>();
        var chunk     = new List<string>(chunkSize);

        foreach (var s in streams)
        {
            chunk.Add(s);
            // With 30 per chunk, 65 streams give three messages of 30, 30 and 5; the trailing
            // partial chunk is flushed after the loop.
            if (chunk.Count >= chunkSize)
            {
                // Rendering copies the chunk into a string before Clear reuses the same list.
                messages.Add(RenderArrayMessage(verb, chunk));
                chunk.Clear();
            }
        }

        if (chunk.Count > 0)
            messages.Add(RenderArrayMessage(verb, chunk));

        return messages;
    }

    private static string RenderArrayMessage(string verb, List<string> stream)
    {
        var sb = new StringBuilder();
        sb.Append("{\"method\":\"").Append(verb).Append("\",\"params\":[");
        for (var i = 0; i < stream.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Stream names are written verbatim with no JSON escaping, so they must not contain
            // quotes or backslashes.
            sb.Append('"').Append(stream[i]).Append('"');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams) => null;

    /// <summary>
    /// Every text frame yields no stream; acknowledgements and pongs are still seen by
    /// IsPongMessage.
    /// </summary>
    public (string? streamName, string jsonPayload) ParseTextMessage(string text)
    {
        // Spot text frames are control responses only.
        // Push data arrives as binary protobuf.
        return (null, null);
    }

    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            // Parse straight from the backing array when there is one, avoiding a copy.
            PushDataV3ApiWrapper wrapper;
            // Memory not backed by an array, such as native or pooled memory, falls back to a copy
            // through ToArray.
            if (MemoryMarshal.TryGetArray(bytes, out var segment) && segment.Array is not null)
            {
                wrapper = PushDataV3ApiWrapper.Parser.ParseFrom(segment.Array, segment.Offset, segment.Count);
            }
            else
            {
                wrapper = PushDataV3ApiWrapper.Parser.ParseFrom(bytes.ToArray());
            }

            var stream = wrapper.Channel;

            if (string.IsNullOrEmpty(stream))
                return (null, null);

            // Serialize only the inner body — never the wrapper — so downstream
            // deserializers get the aggre_deals / aggre_depths / kline payload directly.
            var formatter = JsonFormatter.Default;
            // Body cases not listed here return null and the frame is dropped, so a new push type
            // needs its own arm here.
            var data = wrapper.BodyCase switch
            {
                PushDataV3ApiWrapper.BodyOneofCase.PublicAggreDeals      => formatter.Format(wrapper.PublicAggreDeals),
                PushDataV3ApiWrapper.BodyOneofCase.PublicAggreDepths     => formatter.Format(wrapper.PublicAggreDepths),
                PushDataV3ApiWrapper.BodyOneofCase.PublicDeals           => formatter.Format(wrapper.PublicDeals),
                PushDataV3ApiWrapper.BodyOneofCase.PublicIncreaseDepths  => formatter.Format(wrapper.PublicIncreaseDepths),
                PushDataV3ApiWrapper.BodyOneofCase.PublicLimitDepths     => formatter.Format(wrapper.PublicLimitDepths),
                PushDataV3ApiWrapper.BodyOneofCase.PublicSpotKline       => formatter.Format(wrapper.PublicSpotKline),
                _ => null,
            };

            if (data == null)
                return (null, null);

            // Attach the exchange send time when the wrapper carries it.
            if (wrapper.HasSendTime && wrapper.SendTime > 0)
                data = InjectSendTimeIfPresent(data, wrapper.SendTime);

            return (stream, data);
        }
        catch (InvalidProtocolBufferException)
        {
            return (null, null);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Prepends the wrapper's send time as <c>_sendTime</c> to the payload
    /// object; payloads that are not JSON objects are returned unchanged.
    /// </summary>
    private static string InjectSendTimeIfPresent(string json, long sendTime)
    {
        try
        {
            // Re-serialize: simplest path that avoids hand-editing JSON braces.
            using var doc = JsonDocument.Parse(json);
            // Only object payloads can take an extra property; arrays or scalars pass through
            // untouched.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return json;

            // The 32 extra bytes only size the buffer for the added field; the stream grows if
            // needed.
            using var ms = new MemoryStream(json.Length + 32);
            using var w  = new Utf8JsonWriter(ms);
            // _sendTime is written first and the original properties follow in their own order, so
            // the result is the original object with one leading field.
            w.WriteStartObject();
            w.WriteNumber("_sendTime", sendTime);
            foreach (var prop in doc.RootElement.EnumerateObject())
                prop.WriteTo(w);
            w.WriteEndObject();
            w.Flush();
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch
        {
            return json;
        }
    }

    public string? CreatePingMessage() => """{"method":"PING"}""";

    public TimeSpan PingInterval => TimeSpan.FromSeconds(30);

    public bool IsPongMessage(string text)
        => text.Contains("\"msg\":\"PONG\"") || text.Contains("\"channel\":\"pong\"");
}
