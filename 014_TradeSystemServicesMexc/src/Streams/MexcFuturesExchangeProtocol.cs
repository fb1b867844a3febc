using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;

namespace TradeSystem.Services.Mexc.Streams;

/// <summary>
/// Wire format for MEXC futures websocket.
///
/// Shape (text, plain JSON only):
/// <code>
/// Subscribe / Unsubscribe (one stream per message):
///   {"method":"sub.deal","param":{"symbol":"BTC_USDT"}}
///   {"method":"sub.kline","param":{"symbol":"BTC_USDT","interval":"Min1"}}
///   → {"channel":"push.deal","data":{...},"symbol":"BTC_USDT",...}
///
/// Ping:
///   {"method":"ping"}                   → {"channel":"pong",...}
/// </code>
///
/// Notes:
/// <list type="bullet">
///   <item>No <c>id</c> field — requests are not correlated.</item>
///   <item>One stream per message only; <c>CreateSubscribeMessages</c> emits one
///         frame per stream (matching <c>MaxStreamsPerSubscribeMessage = 1</c>).</item>
///   <item>No combined URL; subscribe happens after connect via in-band frames.</item>
/// </list>
/// </summary>
public sealed class MexcFuturesExchangeProtocol : IExchangeProtocol
{
    public static readonly MexcFuturesExchangeProtocol Instance = new();

    private MexcFuturesExchangeProtocol() { }

    public string ExchangeId => "mexc";

    public int MaxStreamsPerConnection => 100;
    /// <summary>
    /// Each request names exactly one stream, so a batch of N streams becomes N frames sent at the
    /// throttle below.
    /// </summary>
    public int MaxStreamsPerSubscribeMessage => 1;
    public int MaxStreamsPerCombinedUrl => 0;

    public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(50);

    public IReadOnlyList<string> CreateSubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
    {
        // An empty set sends no frames at all, not an empty subscribe.
        if (streams.Count == 0) return Array.Empty<string>();

        // One frame per stream.
        var messages = new List<string>(streams.Count);
        foreach (var s in streams)
            messages.Add(RenderCommand("sub", s));
        return messages;
    }

    public IReadOnlyList<string> CreateUnsubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
    {
        if (streams.Count == 0) return Array.Empty<string>();

        var messages = new List<string>(streams.Count);
        foreach (var s in streams)
            messages.Add(RenderCommand("unsub", s));
        return messages;
    }

    /// <summary>
    /// Internal stream name is <c>channel:SYMBOL</c> (or
    /// <c>channel:SYMBOL:INTERVAL</c>); wire command is
    /// <c>{"method":"sub.kline","param":{"symbol":"BTC_USDT","interval":"Min1"}}</c>.
    /// </summary>
    private static string RenderCommand(string verb, string stream)
    {
        // Split on ':' keeps at most three parts that matter; "deal:BTC_USDT" has no interval, so
        // the shorter param object is rendered, and any fourth part is ignored.
        var parts = stream.Split(':');
        var channel   = parts.Length > 0 ? parts[0] : string.Empty;
        var symbol    = parts.Length > 1 ? parts[1] : string.Empty;
        var interval  = parts.Length > 2 ? parts[2] : null;

        // Symbol, channel and interval are inserted without JSON escaping, so stream names must
        // not contain quotes or backslashes.
        return interval is null
            ? $$$"""{"method":"{{{verb}}}.{{{channel}}}","param":{"symbol":"{{{symbol}}}"}}"""
            : $$$"""{"method":"{{{verb}}}.{{{channel}}}","param":{"symbol":"{{{symbol}}}","interval":"{{{interval}}}"}}""";
    }

    public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams) => null;

    private const string DepthFullChannel = "depth.full";

    /// <summary>Fields of a push.depth.full frame: {"channel","data":{"asks","bids","version"},"symbol","ts"}.</summary>
    public const string PushDepthFullTimestampFieldName = "ts";
    public const string PushDepthFullDataFieldName = "data";
    public const string PushDepthFullBidsFieldName = "bids";
    public const string PushDepthFullAsksFieldName = "asks";

    /// <summary>Stream name of the full-depth channel of a symbol, e.g. <c>depth.full:BTC_USDT</c>.</summary>
    public static string BuildDepthFullStreamKey(string symbol) => $"{DepthFullChannel}:{symbol}";

    public (string? streamName, string jsonPayload) ParseTextMessage(string text)
    {
        try
        {
            using var doc  = JsonDocument.Parse(text);
            var      root = doc.RootElement;

            if (!root.TryGetProperty("channel", out var chanEl))
                return (null, null);

            var channel = chanEl.GetString();
            if (string.IsNullOrEmpty(channel))
                return (null, null);

            // Skip control frames
            if (channel == "pong" || channel == "rs.login" || channel.StartsWith("rs.sub.", StringComparison.Ordinal))
                return (null, null);

            // push.deal → deal, push.kline → kline (match internal names)
            var shortChannel = channel.StartsWith("push.", StringComparison.Ordinal) ? channel[5..] : channel;

            // A frame without symbol still yields a key such as "deal:", never a null stream.
            var symbol = root.TryGetProperty("symbol", out var symEl) ? symEl.GetString() ?? string.Empty : string.Empty;
            // Futures kline frames carry the interval inside `data.interval`
            // (e.g. "Min1"); it is appended so each period gets its own stream key.
            string streamStr;
            // Only kline frames whose data is an object with an interval get a third key part; a
            // missing or empty interval falls back to channel:symbol, so two periods would then
            // share one key.
            if (shortChannel == "kline" &&
                root.TryGetProperty("data", out var klineData) &&
                klineData.ValueKind == JsonValueKind.Object &&
                klineData.TryGetProperty("interval", out var ivEl))
            {
                var wireIv = ivEl.GetString();
                streamStr = !string.IsNullOrEmpty(wireIv)
                    ? $"{shortChannel}:{symbol}:{wireIv}"
                    : $"{shortChannel}:{symbol}";
            }
            else
            {
                streamStr = $"{shortChannel}:{symbol}";
            }

            // Full-depth frames go on whole: the top-of-book feed reads their ts beside data.
            if (shortChannel == DepthFullChannel)
                return (streamStr, text);

            // For data, extract "data" prop if present
            if (root.TryGetProperty("data", out var dataEl))
            {
                return (streamStr, dataEl.GetRawText());
            }

            return (streamStr, text);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes) => (null, null);

    public string? CreatePingMessage() => """{"method":"ping"}""";

    public TimeSpan PingInterval => TimeSpan.FromSeconds(15);

    /// <summary>
    /// Plain substring match on the compact form; a pong written with spaces around the colon would
    /// not be recognised.
    /// </summary>
    public bool IsPongMessage(string text) => text.Contains("\"channel\":\"pong\"");
}
