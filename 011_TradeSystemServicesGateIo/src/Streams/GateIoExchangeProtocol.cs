using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;

namespace TradeSystem.Services.GateIo.Streams;

/// <summary>
/// Протокол GateIo WS v4 — одинаковый для spot и USDT-M futures, различаются только <b>префиксы каналов</b>
/// («spot.trades» / «futures.trades») и заголовки подключения. Для каждого рынка есть свой экземпляр:
/// <see cref="Spot"/> и <see cref="Futures"/>.
/// </summary>
public sealed class GateIoExchangeProtocol : IExchangeProtocol
{
    /// <summary>Предел каналов на соединение и аргументов в одном subscribe-фрейме.</summary>
    private const int BatchChunk = 100;

    /// <summary><c>spot</c> / <c>futures</c> — первый сегмент GateIo-именования <c>{market}.{type}</c>.</summary>
    private readonly string _prefix;

    /// <summary>Полное имя pong-канала этого рынка (<c>spot.pong</c> / <c>futures.pong</c>).</summary>
    private readonly string _pongChannel;

    /// <summary>Фиксированные на всё подключение заголовки — у futures <c>X-Gate-Size-Decimal</c> для
    /// дробных размеров контрактов, у spot его нет. <c>null</c> — заголовков не отправляем.</summary>
    private readonly IReadOnlyDictionary<string, string>? _handshakeHeaders;

    /// <summary>
    /// Spot sends no extra handshake headers.
    /// </summary>
    public static readonly GateIoExchangeProtocol Spot = new("spot", handshakeHeaders: null);

    /// <summary>
    /// The futures connection asks for decimal contract sizes for the whole session.
    /// </summary>
    public static readonly GateIoExchangeProtocol Futures = new(
        "futures",
        new Dictionary<string, string> { ["X-Gate-Size-Decimal"] = "1" });

    private GateIoExchangeProtocol(string prefix, IReadOnlyDictionary<string, string>? handshakeHeaders)
    {
        _prefix = prefix;
        _pongChannel = prefix + ".pong";
        _handshakeHeaders = handshakeHeaders;
    }

    /// <summary><c>spot</c> / <c>futures</c> — префикс каналов этого рынка.</summary>
    public string ChannelPrefix => _prefix;

    // --- идентификация подключения ---

    /// <summary>Идентификатор биржи — общий для spot и futures.</summary>
    public string ExchangeId => "gateio";

    // --- ёмкость подключения ---

    /// <summary>Не больше <see cref="BatchChunk"/> каналов на соединение.</summary>
    public int MaxStreamsPerConnection => BatchChunk;

    /// <summary>Не больше <see cref="BatchChunk"/> аргументов в одном subscribe-фрейме.</summary>
    public int MaxStreamsPerSubscribeMessage => BatchChunk;

    /// <summary>URL-варианта подписки нет вообще — всё идёт in-band
    /// (<c>{"channel":"spot.trades","event":"subscribe","payload":["BTC_USDT"]}</c>).</summary>
    public int MaxStreamsPerCombinedUrl => 0;

    /// <summary>Короткая пауза между подписочными сообщениями.</summary>
    public System.TimeSpan SubscribeMessageThrottle => System.TimeSpan.FromMilliseconds(20);

    /// <summary>Только futures: <c>X-Gate-Size-Decimal: 1</c> — дробные размеры контрактов.</summary>
    public IReadOnlyDictionary<string, string>? HandshakeHeaders => _handshakeHeaders;

    /// <summary>
    /// The request id delegate is never used, because GateIo frames carry no id.
    /// </summary>
    public IReadOnlyList<string> CreateSubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
    {
        // Идентификатор запроса во фрейм не пишется.
        return CreateEventMessages("subscribe", streams);
    }

    public IReadOnlyList<string> CreateUnsubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
    {
        return CreateEventMessages("unsubscribe", streams);
    }

    /// <summary>
    /// Общий builder фрейма <c>{"time", "channel", "event", "payload"}</c>. Потоки <c>trades</c>/<c>tickers</c>/
    /// <c>book_ticker</c> группируются по каналу (<see cref="GateIoStreamKeys.ChannelSuffix"/>) и шлются батчами по
    /// <see cref="BatchChunk"/> аргументов; <c>candlesticks</c> идёт отдельным фреймом с интервалом и валютой,
    /// остальные каналы — отдельным фреймом с одним аргументом.
    /// </summary>
    private static IReadOnlyList<string> CreateEventMessages(
        string eventName,
        IReadOnlyCollection<string> streams)
    {
        // Empty input gives no frames rather than an empty subscribe.
        if (streams.Count == 0)
        {
            return Array.Empty<string>();
        }

        var messages = new List<string>();
        var valueBatches = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var stream in streams)
        {
            // Keys without a "channel|arg" shape are skipped silently.
            if (!GateIoStreamKeys.TryParse(stream, out var channel, out var arg))
            {
                continue;
            }

            var suffix = GateIoStreamKeys.ChannelSuffix(channel);
            switch (suffix)
            {
                case GateIoStreamKeys.TradesChannel:
                case GateIoStreamKeys.TickersChannel:
                case GateIoStreamKeys.BookTickerChannel:
                {
                    // Batches are keyed by the full channel, so spot and futures keys with the
                    // same suffix never share a frame.
                    if (!valueBatches.TryGetValue(channel, out var list))
                    {
                        list = new List<string>();
                        valueBatches[channel] = list;
                    }
                    list.Add(arg);
                    break;
                }
                case GateIoStreamKeys.CandlesticksChannel:
                {
                    // A candle argument with no valid interval/symbol split is dropped.
                    if (!GateIoStreamKeys.TrySplitCandleArg(arg, out var interval, out var symbol))
                    {
                        continue;
                    }
                    messages.Add(BuildMessage(eventName, channel, new[] { interval, symbol }));
                    break;
                }
                default:
                {
                    messages.Add(BuildMessage(eventName, channel, new[] { arg }));
                    break;
                }
            }
        }

        // Batched frames come after every single-argument frame, whatever order the streams
        // arrived in; 250 tickers give frames of 100, 100 and 50.
        foreach (var pair in valueBatches)
        {
            var args = pair.Value;
            for (var offset = 0; offset < args.Count; offset += BatchChunk)
            {
                var count = Math.Min(BatchChunk, args.Count - offset);
                messages.Add(BuildMessage(eventName, pair.Key, args.GetRange(offset, count)));
            }
        }

        return messages;
    }

    private static string BuildMessage(
        string eventName,
        string channel,
        IReadOnlyList<string> payload)
    {
        // The time field is Unix seconds, taken when the frame is built.
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sb = new StringBuilder(64 + payload.Count * 16);
        sb.Append("{\"time\":").Append(time)
            .Append(",\"channel\":\"").Append(channel).Append('"')
            .Append(",\"event\":\"").Append(eventName).Append('"')
            .Append(",\"payload\":[");
        for (var i = 0; i < payload.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            // Arguments are written without JSON escaping, so a symbol containing a quote or
            // backslash would produce broken JSON.
            sb.Append('"').Append(payload[i]).Append('"');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams)
    {
        // У GateIo URL-вариант подписки никогда не используется.
        return null;
    }

    // --- разбор входящих сообщений ---

    public (string? streamName, string jsonPayload) ParseTextMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("channel", out var channelEl)
                || channelEl.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("event", out var eventEl)
                || eventEl.ValueKind != JsonValueKind.String)
            {
                return (null, null);
            }

            // Принимаются только события update и all.
            var evt = eventEl.GetString();
            if (!string.Equals(evt, "update", StringComparison.Ordinal) && !string.Equals(evt, "all", StringComparison.Ordinal))
            {
                return (null, null);
            }

            if (!root.TryGetProperty("result", out var result))
            {
                return (null, null);
            }

            var arg = ExtractStreamArg(result);
            var channel = channelEl.GetString();
            if (arg is null || string.IsNullOrEmpty(channel))
            {
                return (null, null);
            }

            // The key is rebuilt as "channel|symbol" to match how the subscribe key was formed;
            // candle and order book keys use a different argument and so will not match this key.
            return (GateIoStreamKeys.Build(channel, arg), text); // полный текст — каждый handler парсит своё поле
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// <c>result</c> у GateIo — объект или массив объектов (берётся первый). Символ ищется в полях
    /// <c>s</c>, <c>n</c>, <c>currency_pair</c>, <c>contract</c> по порядку.
    /// </summary>
    private static string? ExtractStreamArg(JsonElement result)
    {
        // Only the first element of an array result picks the stream; the whole frame is still
        // passed to that one stream.
        var item = result;
        if (result.ValueKind == JsonValueKind.Array)
        {
            if (result.GetArrayLength() == 0)
            {
                return null;
            }

            item = result[0];
        }

        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The field order matters: the first string field found among s, n, currency_pair and
        // contract wins.
        if (item.TryGetProperty("s", out var s) && s.ValueKind == JsonValueKind.String)
        {
            return s.GetString();
        }

        if (item.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.String)
        {
            return n.GetString();
        }

        if (item.TryGetProperty("currency_pair", out var cp) && cp.ValueKind == JsonValueKind.String)
        {
            return cp.GetString();
        }

        if (item.TryGetProperty("contract", out var c) && c.ValueKind == JsonValueKind.String)
        {
            return c.GetString();
        }

        return null;
    }

    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes)
    {
        // GateIo WS v4 бинарных ответов не шлёт.
        return (null, null);
    }

    // --- keepalive ---

    public string CreatePingMessage()
    {
        // Клиентский `{prefix}.ping`; сервер отвечает `{prefix}.pong` (см. `IsPongMessage` ниже).
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return $"{{\"time\":{time},\"channel\":\"{_prefix}.ping\"}}";
    }

    /// <summary>Интервал клиентского ping.</summary>
    public TimeSpan PingInterval => TimeSpan.FromSeconds(20);

    /// <summary>
    /// A plain substring check, so any frame mentioning the pong channel counts as a pong.
    /// </summary>
    public bool IsPongMessage(string text) => text.Contains(_pongChannel, StringComparison.Ordinal);

    public string? GetSystemMessageError(string decodedText)
    {
        // Ошибка выделяется из фрейма только при наличии поля error.
        if (!decodedText.Contains("\"error\"", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(decodedText);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("error", out var error)
                || error.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var channel = root.TryGetProperty("channel", out var channelEl) ? channelEl.ToString() : "?";
            var payload = root.TryGetProperty("payload", out var payloadEl) ? payloadEl.GetRawText() : string.Empty;
            var code = error.TryGetProperty("code", out var codeEl) ? codeEl.ToString() : "?";
            var message = error.TryGetProperty("message", out var messageEl) ? messageEl.ToString() : string.Empty;
            // Example output: "spot.trades [\"BTC_USDT\"]: code=2 message".
            return $"{channel} {payload}: code={code} {message}";
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
