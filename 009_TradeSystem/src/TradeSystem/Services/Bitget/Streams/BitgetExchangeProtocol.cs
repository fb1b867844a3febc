/*
 * Implements the public Bitget WebSocket protocol: it turns stream keys of the form
 * instType:channel:instId into JSON subscribe or unsubscribe messages and, in the other direction,
 * rebuilds the same key from incoming data frames. CreateSubscribeMessages and
 * CreateUnsubscribeMessages share CreateChunkedMessages, which splits the keys into groups of at
 * most 50 and serializes each group through BuildOpMessage and SplitStreamKey. ParseTextMessage
 * keys each data frame by rebuilding that key from its arg object, so routing works only if
 * subscribed keys and incoming args match exactly. Keepalive uses plain-text ping and pong rather
 * than JSON.
 */
using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bitget.Streams;

/// <summary>
/// Bitget 공용(비인증) WebSocket 프로토콜.
/// - 연결당 최대 100개 구독 / 구독 메시지당 최대 50개 args.
/// - 구독 페이로드: {"op":"subscribe","args":[{"instType":..,"channel":..,"instId":..}]}.
/// - 구독 메시지 사이 100ms 스로틀.
/// - 클라이언트→서버 Ping(30s, 문자열). 서버 응답은 문자열 pong.
/// </summary>
public sealed class BitgetExchangeProtocol : IExchangeProtocol
{
    /// <summary>
    /// Single shared instance; the private constructor prevents others and the type holds no
    /// mutable state.
    /// </summary>
    public static readonly BitgetExchangeProtocol Instance = new();

    private BitgetExchangeProtocol()
    {
    }

    public string ExchangeId => ExchangeIds.Bitget;

    public int MaxStreamsPerConnection => 100;

    public int MaxStreamsPerSubscribeMessage => 50;

    /// <summary>Bitget에는 조합 스트림 URL 개념이 없으므로 0.</summary>
    public int MaxStreamsPerCombinedUrl => 0;

    public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(100);

    #region 구독 / 해지

    /// <summary>
    /// Subscribe and unsubscribe differ only in the op string passed to the shared chunker.
    /// </summary>
    public IReadOnlyList<string> CreateSubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId) =>
        CreateChunkedMessages("subscribe", streams);

    public IReadOnlyList<string> CreateUnsubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId) =>
        CreateChunkedMessages("unsubscribe", streams);

    /// <summary>한 op 메시지당 한도(<see cref="MaxStreamsPerSubscribeMessage"/>)만큼 청크로 나눈다.</summary>
    private IReadOnlyList<string> CreateChunkedMessages(string op, IReadOnlyCollection<string> streams)
    {
        // Empty input yields no messages rather than one message with an empty args array.
        if (streams.Count == 0)
        {
            return Array.Empty<string>();
        }

        var chunkSize = MaxStreamsPerSubscribeMessage;
        var messages = new List<string>();
        var chunk = new List<string>(chunkSize);
        foreach (var stream in streams)
        {
            chunk.Add(stream);
            // Flushes each full chunk of 50; e.g. 120 keys give two messages here and the
            // remaining 20 go out in the check after the loop.
            if (chunk.Count >= chunkSize)
            {
                messages.Add(BuildOpMessage(op, chunk));
                // BuildOpMessage has already turned the chunk into a string, so the same list can
                // be cleared and reused.
                chunk.Clear();
            }
        }

        if (chunk.Count > 0)
        {
            messages.Add(BuildOpMessage(op, chunk));
        }

        return messages;
    }

    /// <summary>
    /// 주어진 스트림 키(<c>instType:channel:instId</c> 형식)들을 하나의 Bitget op args 배열로 직렬화한다.
    /// </summary>
    private static string BuildOpMessage(string op, List<string> keys)
    {
        // The capacity is a rough estimate of 80 characters per arg and only reduces buffer
        // regrowth.
        var sb = new StringBuilder(keys.Count * 80);
        sb.Append("{\"op\":\"").Append(op).Append("\",\"args\":[");

        for (var i = 0; i < keys.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            // Parts are written as-is without JSON escaping, so keys must not contain quotes or
            // backslashes.
            var (instType, channel, instId) = SplitStreamKey(keys[i]);
            sb.Append("{\"instType\":\"").Append(instType).Append(
                "\",\"channel\":\"").Append(channel).Append("\",\"instId\":\"").Append(
                instId).Append("\"}");
        }

        sb.Append("]}");
        return sb.ToString();
    }

    #endregion

    #region 연결 / 파싱

    /// <summary>
    /// There is no combined-URL form for Bitget, matching MaxStreamsPerCombinedUrl of 0, so streams
    /// are added only through subscribe messages.
    /// </summary>
    public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams) => null;

    public (string? streamName, string jsonPayload) ParseTextMessage(string text)
    {
        // 서버 pong keepalive 문자열은 데이터가 아니다.
        if (text == "pong")
        {
            return (null, null);
        }

        try
        {
            // Malformed JSON is caught below and dropped like any other non-data frame.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // subscribe/unsubscribe 확인 응답({"event":..,"arg":..})은 데이터 채널 이벤트가 아니다.
            if (root.TryGetProperty("event", out _))
            {
                return (null, null);
            }

            // A frame without an arg object cannot be mapped to a stream key and is dropped.
            if (!root.TryGetProperty("arg", out var arg))
            {
                return (null, null);
            }

            var instType = arg.TryGetProperty("instType", out var itEl) ? itEl.GetString() : null;
            var channel = arg.TryGetProperty("channel", out var chEl) ? chEl.GetString() : null;
            var instId = arg.TryGetProperty("instId", out var idEl) ? idEl.GetString() : null;

            // All three parts are required; if any is missing or null, the frame cannot be matched
            // to a subscription key.
            if (instType is null || channel is null || instId is null)
            {
                return (null, null);
            }

            // Rebuilds the key in the same instType:channel:instId order that SplitStreamKey
            // reads, and passes the whole raw frame on as the payload.
            return ($"{instType}:{channel}:{instId}", text);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Binary frames are never mapped to a stream.
    /// </summary>
    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes) => (null, null);

    /// <summary>
    /// The ping is a bare string, and IsPongMessage matches the reply by exact, case-sensitive
    /// equality.
    /// </summary>
    public string CreatePingMessage() => "ping";

    public TimeSpan PingInterval => TimeSpan.FromSeconds(30);

    public bool IsPongMessage(string text) => text == "pong";

    #endregion

    /// <summary>
    /// Splits on the first two colons only, so any further colons stay in instId; e.g.
    /// "SPOT:ticker" gives an empty instId, and "BTCUSDT" alone gives empty instType and channel.
    /// </summary>
    private static (string InstType, string Channel, string InstId) SplitStreamKey(string key)
    {
        var firstColon = key.IndexOf(':');
        if (firstColon < 0)
        {
            return (string.Empty, string.Empty, key);
        }

        var secondColon = key.IndexOf(':', firstColon + 1);
        if (secondColon < 0)
        {
            return (key[..firstColon], key[(firstColon + 1)..], string.Empty);
        }

        return (
            key[..firstColon],
            key[(firstColon + 1)..secondColon],
            key[(secondColon + 1)..]);
    }
}
