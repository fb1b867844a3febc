using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;

namespace TradeSystem.Services.Hyperliquid.Streams;

/// <summary>
/// <see cref="IExchangeProtocol"/> implementation for Hyperliquid mainnet WebSocket.
/// </summary>
/// <remarks>
/// Hyperliquid's protocol differs from the Binance family in three structural ways:
/// <list type="number">
/// <item>
/// <b>Single connection per market type.</b> Spot and perp share the same
/// <c>wss://api.hyperliquid.xyz/ws</c> URL; spot coins are <c>@</c>-prefixed while perp coins
/// are bare coin symbols.
/// </item>
/// <item>
/// <b>Plain-JSON text frames, no base64.</b> Every server message is a JSON object of shape
/// <c>{"channel":"&lt;name&gt;","data":&lt;payload&gt;}</c>.
/// </item>
/// <item>
/// <b>App-level heartbeat.</b> Clients send <c>{"method":"ping"}</c>; the protocol's
/// <see cref="PingInterval"/> is 30s.
/// </item>
/// </list>
/// Subscribe messages are spaced by 40ms.
/// </remarks>
public sealed class HyperliquidExchangeProtocol : IExchangeProtocol
{
    /// <summary>
    /// Singleton instance — the protocol is fully stateless, so a single shared instance is enough.
    /// </summary>
    public static readonly HyperliquidExchangeProtocol Instance = new();

    /// <summary>
    /// Private so that Instance stays the only instance.
    /// </summary>
    private HyperliquidExchangeProtocol() { }

    /// <inheritdoc />
    public string ExchangeId => "hyperliquid";

    /// <inheritdoc />
    public int MaxStreamsPerConnection => 400;

    /// <inheritdoc />
    public int MaxStreamsPerSubscribeMessage => 1;

    /// <inheritdoc />
    public int MaxStreamsPerCombinedUrl => 0;

    /// <inheritdoc />
    public IReadOnlyList<string> CreateSubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId) =>
        CreateMethodMessages("subscribe", streams);

    /// <inheritdoc />
    public IReadOnlyList<string> CreateUnsubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId) =>
        CreateMethodMessages("unsubscribe", streams);

    /// <summary>
    /// With one stream per message, each stream key becomes its own message; keys that fail to
    /// parse or map are dropped, so the result can be shorter than the input.
    /// </summary>
    private static IReadOnlyList<string> CreateMethodMessages(
        string method,
        IReadOnlyCollection<string> streams)
    {
        if (streams.Count == 0)
            return Array.Empty<string>();

        var messages = new List<string>(streams.Count);
        foreach (var key in streams)
        {
            var subscription = BuildSubscription(key);
            if (subscription is null)
                continue;
            // The subscription value is already JSON, so it is inserted raw rather than quoted
            // again.
            messages.Add($"{{\"method\":\"{method}\",\"subscription\":{subscription}}}");
        }
        return messages;
    }

    /// <summary>
    /// Converts a stream key into the JSON value of a <c>subscription</c> body.
    /// </summary>
    internal static string? BuildSubscription(string key)
    {
        // Keys without a separator parse as a bare channel with an empty coin; the per-coin cases
        // below reject that empty coin.
        if (!HyperliquidStreamKeys.TryParse(key, out var channel, out var coin, out var interval))
            return null;

        switch (channel)
        {
            case HyperliquidStreamKeys.L2BookChannel:
            case HyperliquidStreamKeys.BboChannel:
            case HyperliquidStreamKeys.TradesChannel:
                if (coin.Length == 0)
                    return null;
                // The coin goes through JsonSerializer so that quotes or backslashes in it are
                // escaped; the channel comes from a fixed constant.
                return $"{{\"type\":\"{channel}\",\"coin\":{JsonSerializer.Serialize(coin)}}}";
            case HyperliquidStreamKeys.CandleChannel:
                if (coin.Length == 0 || string.IsNullOrEmpty(interval))
                    return null;
                // The interval is inserted without escaping and copied as given from the third key
                // segment.
                return $"{{\"type\":\"candle\",\"coin\":{JsonSerializer.Serialize(coin)},\"interval\":\"{interval}\"}}";
            case HyperliquidStreamKeys.AllDexsAssetCtxsChannel:
                return "{\"type\":\"allDexsAssetCtxs\"}";
            default:
                return null;
        }
    }

    /// <inheritdoc />
    public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams) =>
        null; // Hyperliquid does not support a combined-stream URL — every subscription is a `method` body.

    /// <inheritdoc />
    public (string? streamName, string jsonPayload) ParseTextMessage(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // Data frames are shaped {"channel":..., "data":...}.
            if (root.ValueKind != JsonValueKind.Object)
                return (null, null);
            // Frames without a string channel and a data property, such as acks, are ignored and
            // return (null, null).
            if (!root.TryGetProperty("channel", out var channelProp)
                || channelProp.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("data", out var dataProp))
            {
                return (null, null);
            }

            var channel = channelProp.GetString() ?? string.Empty;
            switch (channel)
            {
                case HyperliquidStreamKeys.L2BookChannel:
                case HyperliquidStreamKeys.BboChannel:
                {
                    var coin = ReadString(dataProp, "coin");
                    // The returned key must match the one built by HyperliquidStreamKeys.L2Book or
                    // Bbo, otherwise the payload can't be routed to its subscription.
                    return coin is null ? (null, null) : ($"{channel}|{coin}", dataProp.GetRawText());
                }

                case HyperliquidStreamKeys.TradesChannel:
                {
                    // Trades payload is an array; it is keyed by the first trade's coin and
                    // forwarded whole as one payload. The trades service is responsible for iterating.
                    if (dataProp.ValueKind != JsonValueKind.Array || dataProp.GetArrayLength() == 0)
                        return (null, null);
                    // A batch with one coin yields one key; only the first element's coin is read.
                    var coin = ReadString(dataProp[0], "coin");
                    return coin is null ? (null, null) : ($"{channel}|{coin}", dataProp.GetRawText());
                }

                case HyperliquidStreamKeys.CandleChannel:
                {
                    var coin = ReadString(dataProp, "s");
                    var interval = ReadString(dataProp, "i");
                    if (coin is null || interval is null)
                        return (null, null);
                    // Candle frames name the coin "s" and the interval "i"; the key rebuilt from
                    // them must equal HyperliquidStreamKeys.Candle(coin, interval).
                    return ($"{channel}|{coin}|{interval}", dataProp.GetRawText());
                }

                case HyperliquidStreamKeys.AllDexsAssetCtxsChannel:
                    // Global stream: the key has no coin segment, so any data shape is passed on.
                    return (HyperliquidStreamKeys.AllDexsAssetCtxs, dataProp.GetRawText());

                default:
                    return (null, null);
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as an unroutable frame rather than raised.
            return (null, null);
        }
    }

    /// <summary>
    /// Reads a string property from a JSON object element, returning <see langword="null"/> if
    /// the element is not an object or the property is missing or not a string.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var prop) ||
            prop.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return prop.GetString();
    }

    /// <inheritdoc />
    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes) =>
        (null, null);

    /// <inheritdoc />
    public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(40);

    /// <inheritdoc />
    public string CreatePingMessage() => "{\"method\":\"ping\"}";

    /// <inheritdoc />
    public TimeSpan PingInterval => TimeSpan.FromSeconds(30);

    /// <inheritdoc />
    public bool IsPongMessage(string text) =>
        text.Contains("\"channel\":\"pong\"", StringComparison.Ordinal);

    /// <summary>
    /// Hyperliquid error acks are JSON of the shape
    /// <c>{"channel":"error","data":"&lt;human readable text&gt;"}</c>.
    /// </summary>
    /// <param name="decodedText">The frame's decoded UTF-8 text.</param>
    /// <returns>The error string if the frame is an error ack; otherwise <see langword="null"/>.</returns>
    public string? GetSystemMessageError(string decodedText)
    {
        // Cheap pre-check to avoid allocating a JsonDocument for frames that aren't errors.
        if (!decodedText.Contains("\"error\"", StringComparison.Ordinal))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(decodedText);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("channel", out var channel) ||
                channel.ValueKind != JsonValueKind.String ||
                !string.Equals(channel.GetString(), "error", StringComparison.Ordinal))
            {
                return null;
            }

            // Keeps data's raw text even when it is not a string; with no data property the fixed
            // text "error" is returned, so a caller still sees a non-null error.
            return root.TryGetProperty("data", out var err) ? err.ToString() : "error";
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
