/*
 * Implements the KuCoin UTA v2 WebSocket protocol used by the stream coordinator. It turns
 * composite stream keys into subscribe and unsubscribe JSON messages and maps incoming events back
 * to the same keys. It also builds pings, recognises pongs and pulls errors out of
 * acknowledgements. KuCoinStreamKeys defines the key format that both directions share. A key
 * built for a subscription therefore equals the key ExtractStreamKey derives from the matching
 * event, and that equality is what routes payloads. Instances differ only in the tradeType written
 * into each message header.
 */
using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Streams;

/// <summary>
/// KuCoin Universal Trading (UTA) v2 WebSocket protocol.
/// Subscribe message:
///     {"id":"20","action":"SUBSCRIBE","channel":"obu","tradeType":"SPOT","symbol":"BTCUSDT","depth":"increment@10ms"}
/// Every event carries its inputs back: {"T":"obu","dp":"increment@10ms","d":{"s":"BTCUSDT",...},"cts":...}
/// That echo is what lets incoming messages be routed without the client keeping a request-id map.
/// </summary>
public sealed class KuCoinExchangeProtocol : IExchangeProtocol
{
    /// <summary>
    /// The constructor is private, so these two instances are the only ones, one for each tradeType
    /// value.
    /// </summary>
    public static readonly KuCoinExchangeProtocol Spot = new("SPOT");
    public static readonly KuCoinExchangeProtocol Futures = new("FUTURES");

    // Most ticker symbols sent in one batched subscribe message.
    private const int TickerBatchChunk = 100;

    /// <summary>
    /// The property names are kept as UTF-8 bytes so that ValueTextEquals can compare names without
    /// allocating strings for each message.
    /// </summary>
    private static readonly byte[] TypeProperty = Encoding.UTF8.GetBytes("T");
    private static readonly byte[] DepthProperty = Encoding.UTF8.GetBytes("dp");
    private static readonly byte[] DataProperty = Encoding.UTF8.GetBytes("d");
    private static readonly byte[] SymbolProperty = Encoding.UTF8.GetBytes("s");
    private static readonly byte[] IntervalProperty = Encoding.UTF8.GetBytes("i");

    private readonly string _tradeType;

    private KuCoinExchangeProtocol(string tradeType)
    {
        _tradeType = tradeType;
    }

    public string TradeType => _tradeType;
    public string ExchangeId => "kucoin";

    /// <summary>
    /// Each connection and each subscribe message is capped at 100 streams. A combined-URL limit of
    /// 0 goes with BuildCombinedStreamUrl returning null, so subscriptions travel only as messages.
    /// </summary>
    public int MaxStreamsPerConnection => TickerBatchChunk;
    public int MaxStreamsPerSubscribeMessage => TickerBatchChunk;
    public int MaxStreamsPerCombinedUrl => 0;
    public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(50);

    public IReadOnlyList<string> CreateSubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId) =>
        CreateActionMessages("SUBSCRIBE", streams, nextRequestId);

    public IReadOnlyList<string> CreateUnsubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId) =>
        CreateActionMessages("UNSUBSCRIBE", streams, nextRequestId);

    /// <summary>
    /// Order book, kline and other channels each get one message with its own request id. Ticker
    /// symbols are gathered and sent afterwards in batched messages, so ids are taken in that
    /// order.
    /// </summary>
    private IReadOnlyList<string> CreateActionMessages(string action, IReadOnlyCollection<string> streams, Func<int> nextRequestId)
    {
        if (streams.Count == 0)
        {
            return Array.Empty<string>();
        }

        var messages = new List<string>();
        List<string> tickerSymbols = null;

        foreach (var stream in streams)
        {
            // Keys that do not parse are dropped without an error, so they produce no message.
            if (!KuCoinStreamKeys.TryParse(stream, out var channel, out var arg, out var symbol))
            {
                continue;
            }

            switch (channel)
            {
                case KuCoinStreamKeys.TickerChannel:
                    tickerSymbols ??= new List<string>();
                    tickerSymbols.Add(symbol);
                    break;

                case KuCoinStreamKeys.OrderBookChannel:
                    // For order books, the key's middle segment is sent as "depth". For klines it
                    // is sent as "interval".
                    messages.Add(BuildMessage(action, channel, nextRequestId(), symbol, "depth", arg));
                    break;

                case KuCoinStreamKeys.KlineChannel:
                    messages.Add(BuildMessage(action, channel, nextRequestId(), symbol, "interval", arg));
                    break;

                default:
                    // Channels without an argument, such as trade, send only the symbol.
                    messages.Add(BuildMessage(action, channel, nextRequestId(), symbol, null, null));
                    break;
            }
        }

        if (tickerSymbols != null)
        {
            // The tickers are split into chunks of TickerBatchChunk. For example, 250 symbols give
            // offsets 0, 100 and 200 with lengths 100, 100 and 50, which makes three messages.
            for (var offset = 0; offset < tickerSymbols.Count; offset += TickerBatchChunk)
            {
                var length = Math.Min(TickerBatchChunk, tickerSymbols.Count - offset);
                messages.Add(BuildBatchMessage(action, KuCoinStreamKeys.TickerChannel, nextRequestId(), tickerSymbols.GetRange(offset, length)));
            }
        }

        return messages;
    }

    private string BuildMessage(string action, string channel, int id, string symbol, string argName, string argValue)
    {
        var sb = new StringBuilder(128);
        AppendHeader(sb, action, channel, id);
        sb.Append(",\"symbol\":\"").Append(symbol).Append('"');
        if (argName != null)
        {
            sb.Append(",\"").Append(argName).Append("\":\"").Append(argValue).Append('"');
        }

        sb.Append('}');
        return sb.ToString();
    }

    private string BuildBatchMessage(string action, string channel, int id, IReadOnlyList<string> symbols)
    {
        // The capacity is only an estimate of about 16 characters per symbol; the builder grows if
        // it needs more.
        var sb = new StringBuilder(96 + symbols.Count * 16);
        AppendHeader(sb, action, channel, id);
        sb.Append(",\"symbols\":[");
        for (var index = 0; index < symbols.Count; index++)
        {
            if (index > 0)
            {
                sb.Append(',');
            }

            sb.Append('"').Append(symbols[index]).Append('"');
        }

        sb.Append("]}");
        return sb.ToString();
    }

    private void AppendHeader(StringBuilder sb, string action, string channel, int id)
    {
        // The header is left open without a closing brace so that the callers can append the
        // symbol fields and close the object themselves.
        sb.Append("{\"id\":\"").Append(id).Append("\",\"action\":\"").Append(action).Append("\",\"channel\":\"").Append(channel).Append("\",\"tradeType\":\"").Append(_tradeType).Append('"');
    }

    public string BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams) => null;

    public (string? streamName, string jsonPayload) ParseTextMessage(string text)
    {
        // The text is encoded to UTF-8 so that the same span parser handles text and binary
        // frames. The full text is returned as the payload, and both values are null when no key
        // is found.
        var key = ExtractStreamKey(Encoding.UTF8.GetBytes(text));
        return key == null ? (null, null) : (key, text);
    }

    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes)
    {
        var key = ExtractStreamKey(bytes.Span);
        // The payload is decoded only after a key has been found, so frames that cannot be routed
        // are never turned into strings.
        return key == null ? (null, null) : (key, Encoding.UTF8.GetString(bytes.Span));
    }

    /// <summary>
    /// Reads the top-level properties of an event envelope and derives the stream key from them.
    /// </summary>
    private static string ExtractStreamKey(ReadOnlySpan<byte> utf8)
    {
        try
        {
            var reader = new Utf8JsonReader(utf8);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return null;
            }

            string type = null;
            string depth = null;
            string symbol = null;
            string interval = null;

            // This loop walks the top-level properties only. It ends at the closing brace, or at
            // any token that is not a property name.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals(TypeProperty))
                {
                    reader.Read();
                    type = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                }
                else if (reader.ValueTextEquals(DepthProperty))
                {
                    reader.Read();
                    // The depth may be sent as a string or a number. For example, 50 and "50" both
                    // give "50", which matches Depth50.
                    depth = ReadScalar(ref reader);
                }
                else if (reader.ValueTextEquals(DataProperty))
                {
                    reader.Read();
                    if (reader.TokenType != JsonTokenType.StartObject)
                    {
                        // If "d" is not an object it is skipped; Skip steps over a whole array and
                        // leaves a primitive value as it is.
                        reader.Skip();
                        continue;
                    }

                    // The nested loop stops on the EndObject of "d". The next Read in the outer
                    // loop then moves on to the next top-level property.
                    while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                    {
                        if (reader.ValueTextEquals(SymbolProperty))
                        {
                            reader.Read();
                            symbol = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                        }
                        else if (reader.ValueTextEquals(IntervalProperty))
                        {
                            reader.Read();
                            interval = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                        }
                        else
                        {
                            // The first Read moves to the value and Skip steps over it if it is an
                            // object or array, so nested values never look like property names.
                            reader.Read();
                            reader.Skip();
                        }
                    }
                }
                else
                {
                    reader.Read();
                    reader.Skip();
                }
            }

            // Without both a type and a symbol no key can be built, so the frame is treated as one
            // that cannot be routed.
            if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(symbol))
            {
                return null;
            }

            // Only the part of the type before the first '.' counts, so "obu.x" is treated as
            // "obu". Order books need "dp" and klines need "i"; when these are missing, the frame
            // falls through and returns null.
            var channelEnd = type.IndexOf('.');
            switch (channelEnd > 0 ? type.Substring(0, channelEnd) : type)
            {
                case KuCoinStreamKeys.OrderBookChannel when !string.IsNullOrEmpty(depth):
                    // For example, {"T":"obu","dp":"increment@10ms","d":{"s":"BTCUSDT"}} gives
                    // "obu|increment@10ms|BTCUSDT", which is the same key used to subscribe.
                    return KuCoinStreamKeys.OrderBook(symbol, depth);

                case KuCoinStreamKeys.KlineChannel when !string.IsNullOrEmpty(interval):
                    return KuCoinStreamKeys.Kline(interval, symbol);

                case KuCoinStreamKeys.TradeChannel:
                    return KuCoinStreamKeys.Trade(symbol);

                case KuCoinStreamKeys.TickerChannel:
                    return KuCoinStreamKeys.Ticker(symbol);

                default:
                    return null;
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads a JSON value that may be a string or a number and returns its text.</summary>
    private static string ReadScalar(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString(),
        JsonTokenType.Number => Encoding.UTF8.GetString(reader.ValueSpan),
        _ => null
    };

    public string DecodeBinarySystemMessage(ReadOnlyMemory<byte> bytes)
    {
        // An empty frame gives null instead of an empty string.
        return bytes.IsEmpty ? null : Encoding.UTF8.GetString(bytes.Span);
    }

    public string CreatePingMessage()
    {
        // One millisecond timestamp is used as both the id and the timestamp. The doubled braces
        // are literal braces in the interpolated string.
        var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return $"{{\"id\":\"{ms}\",\"op\":\"ping\",\"timestamp\":\"{ms}\"}}";
    }

    public TimeSpan PingInterval => TimeSpan.FromSeconds(15);

    /// <summary>
    /// This is a substring check without parsing. It matches only the compact form with no
    /// whitespace around the colon.
    /// </summary>
    public bool IsPongMessage(string text) => text.Contains("\"op\":\"pong\"", StringComparison.Ordinal);

    /// <summary>Acknowledgements look like {"id":"20","code":0,"result":true,"success":true}. Only failures are surfaced.</summary>
    public string GetSystemMessageError(string decodedText)
    {
        // This cheap check skips JSON parsing for every message that has no "result" property.
        if (!decodedText.Contains("\"result\"", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(decodedText);
            var root = document.RootElement;

            // Only an explicit false counts as a failure; a result of true or a non-boolean result
            // gives null.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("result", out var result) ||
                result.ValueKind != JsonValueKind.False)
            {
                return null;
            }

            // ToString on a JsonElement gives a string's value without quotes and a number's raw
            // text. A missing id is shown as "?". The reason is taken from "reason", then
            // "message", then "msg".
            var id = root.TryGetProperty("id", out var idElement) ? idElement.ToString() : "?";
            var code = root.TryGetProperty("code", out var codeElement) ? codeElement.ToString() : string.Empty;
            var reason = root.TryGetProperty("reason", out var reasonElement) ? reasonElement.ToString()
                : root.TryGetProperty("message", out var messageElement) ? messageElement.ToString()
                : root.TryGetProperty("msg", out var msgElement) ? msgElement.ToString()
                : string.Empty;

            // For example, id "20", code 400 and reason "bad symbol" give "id=20: code=400 bad
            // symbol". With no code the result is "id=20: bad symbol".
            return code.Length > 0 ? $"id={id}: code={code} {reason}" : $"id={id}: {reason}";
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>Composite stream keys used across the KuCoin market data wiring.</summary>
public static class KuCoinStreamKeys
{
    /// <summary>Separator between key segments.</summary>
    public const char Separator = '|';

    public const string OrderBookChannel = "obu";
    public const string TradeChannel = "trade";
    public const string TickerChannel = "ticker";
    public const string KlineChannel = "kline";
    public const string DepthIncrement = "increment@10ms";
    public const string Depth50 = "50";
    public const string Depth1 = "1";

    /// <summary>Key for order book streams, e.g. "obu|increment@10ms|BTCUSDT" or "obu|50|BTCUSDT".</summary>
    public static string OrderBook(string symbol, string depth) => OrderBookChannel + Separator + depth + Separator + symbol;

    /// <summary>
    /// Trade and ticker keys have two segments (channel and symbol), while order book and kline
    /// keys have three.
    /// </summary>
    public static string Trade(string symbol) => TradeChannel + Separator + symbol;

    public static string Ticker(string symbol) => TickerChannel + Separator + symbol;

    /// <summary>Key for kline streams, e.g. "kline|1|BTCUSDT".</summary>
    public static string Kline(string interval, string symbol) => KlineChannel + Separator + interval + Separator + symbol;

    /// <summary>
    /// The outputs are reset to empty strings first, so a false result always leaves them empty.
    /// "ticker|BTCUSDT" gives channel "ticker", arg "" and symbol "BTCUSDT". "obu|50|BTCUSDT" gives
    /// "obu", "50" and "BTCUSDT". An empty channel, arg or symbol is rejected, as in "|x",
    /// "ticker|", "obu||BTCUSDT" and "obu|50|". Anything after the second separator belongs to the
    /// symbol, so "a|b|c|d" gives symbol "c|d".
    /// </summary>
    public static bool TryParse(string key, out string channel, out string arg, out string symbol)
    {
        channel = string.Empty;
        arg = string.Empty;
        symbol = string.Empty;

        var channelEnd = key.IndexOf(Separator);
        if (channelEnd <= 0 || channelEnd >= key.Length - 1)
        {
            return false;
        }

        channel = key.Substring(0, channelEnd);

        var argEnd = key.IndexOf(Separator, channelEnd + 1);
        if (argEnd < 0)
        {
            symbol = key.Substring(channelEnd + 1);
            return true;
        }

        if (argEnd == channelEnd + 1 || argEnd >= key.Length - 1)
        {
            return false;
        }

        arg = key.Substring(channelEnd + 1, argEnd - channelEnd - 1);
        symbol = key.Substring(argEnd + 1);
        return true;
    }
}
