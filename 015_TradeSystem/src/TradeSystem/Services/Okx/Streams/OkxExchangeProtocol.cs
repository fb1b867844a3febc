/*
 * Converts between this program's stream keys, written as "channel:instId", and OKX WebSocket
 * JSON. Subscribe and unsubscribe requests both go through BuildControlMessages, which cuts the
 * keys into batches, and BuildControlMessage, which splits each key with ParseStreamKey into an
 * args entry. ParseTextMessage goes the other way: it rebuilds the same key format from a frame's
 * arg object, so incoming data can be matched to the key that was subscribed. The class holds no
 * mutable state and is used through the shared Instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Okx.Common;

namespace TradeSystem.Services.Okx.Streams
{
    /// <summary>
    /// OKX-specific WebSocket protocol support.
    /// </summary>
    public sealed class OkxExchangeProtocol : IExchangeProtocol
    {
        /// <summary>
        /// Shared singleton instance.
        /// </summary>
        public static readonly OkxExchangeProtocol Instance = new();

        /// <summary>
        /// Stream key separator between channel and instId.
        /// </summary>
        public const char StreamKeySeparator = ':';

        /// <summary>
        /// Private, so callers reach the protocol through Instance.
        /// </summary>
        private OkxExchangeProtocol()
        {
        }

        /// <inheritdoc />
        public string ExchangeId => ExchangeIds.Okx;

        /// <inheritdoc />
        public int MaxStreamsPerConnection => 2000;

        /// <inheritdoc />
        public int MaxStreamsPerSubscribeMessage => 80;

        /// <inheritdoc />
        public int MaxStreamsPerCombinedUrl => 0;

        /// <inheritdoc />
        public TimeSpan SubscribeMessageThrottle => TimeSpan.FromMilliseconds(60);

        /// <inheritdoc />
        public IReadOnlyList<string> CreateSubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        {
            // Subscribe and unsubscribe differ only in the op value; the request-id callback plays
            // no part in the output.
            return BuildControlMessages(OkxWebSocketConstants.OpSubscribe, streams);
        }

        /// <inheritdoc />
        public IReadOnlyList<string> CreateUnsubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        {
            return BuildControlMessages(OkxWebSocketConstants.OpUnsubscribe, streams);
        }

        private IReadOnlyList<string> BuildControlMessages(string op, IReadOnlyCollection<string> streams)
        {
            if (streams.Count == 0)
            {
                return Array.Empty<string>();
            }

            // The batch size comes from MaxStreamsPerSubscribeMessage, so 170 keys become three
            // messages of 80, 80 and 10 keys, in the collection's enumeration order.
            int maxPerMessage = MaxStreamsPerSubscribeMessage;
            var result = new List<string>();
            var batch = new List<string>(maxPerMessage);

            foreach (var stream in streams)
            {
                batch.Add(stream);
                // A full batch is serialized into a finished string before Clear, so the same list
                // can be reused for the next batch.
                if (batch.Count >= maxPerMessage)
                {
                    result.Add(BuildControlMessage(op, batch));
                    batch.Clear();
                }
            }

            // Flushes the last, partly filled batch; when the count is an exact multiple of 80
            // this is skipped and no empty message is produced.
            if (batch.Count > 0)
            {
                result.Add(BuildControlMessage(op, batch));
            }

            return result;
        }

        private static string BuildControlMessage(string op, List<string> streamKeys)
        {
            // Fifty characters per key is only an initial capacity guess; the builder grows if
            // keys are longer.
            var sb = new StringBuilder(streamKeys.Count * 50);
            sb.Append("{\"op\":\"").Append(op).Append("\",\"args\":[");
            for (int i = 0; i < streamKeys.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                // "books:BTC-USDT" becomes channel "books" and instId "BTC-USDT". Both parts are
                // appended without JSON escaping, so keys must not contain quotes or backslashes.
                var (channel, instId) = ParseStreamKey(streamKeys[i]);
                sb.Append("{\"channel\":\"").Append(channel)
                    .Append("\",\"instId\":\"").Append(instId).Append("\"}");
            }

            sb.Append("]}");
            return sb.ToString();
        }

        /// <inheritdoc />
        public string? BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams)
        {
            return null;
        }

        /// <inheritdoc />
        public (string? streamName, string jsonPayload) ParseTextMessage(string text)
        {
            // The pong reply is compared as exact text before any parsing, so it never reaches the
            // JSON parser.
            if (text == OkxWebSocketConstants.PongMessage)
            {
                return (null, null);
            }

            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;

                // Any frame carrying an event field is dropped, whatever else it contains.
                if (root.TryGetProperty(OkxWebSocketConstants.FieldEvent, out _))
                {
                    return (null, null);
                }

                if (root.TryGetProperty(OkxWebSocketConstants.FieldArg, out var arg))
                {
                    var channel = arg.TryGetProperty(OkxWebSocketConstants.FieldChannel, out var ch) ? ch.GetString() : null;
                    var instId = arg.TryGetProperty(OkxWebSocketConstants.FieldInstId, out var iid) ? iid.GetString() : null;
                    // Without both channel and instId no key can be built, so the frame is not
                    // routed.
                    if (channel is null || instId is null)
                    {
                        return (null, null);
                    }

                    // Built the same way as BuildStreamKey, so the key equals the one used when
                    // subscribing.
                    var streamKey = $"{channel}{StreamKeySeparator}{instId}";

                    if (root.TryGetProperty(OkxWebSocketConstants.FieldData, out _))
                    {
                        return (streamKey, text);
                    }

                    if (root.TryGetProperty(OkxWebSocketConstants.FieldCode, out var code))
                    {
                        // When there is no data but there is a code, only the raw JSON of that
                        // value is returned. A string code keeps its quotes, so "0" comes back as
                        // "\"0\"".
                        return (streamKey, code.GetRawText());
                    }

                    // Any other frame with an arg object is passed on whole under its key.
                    return (streamKey, text);
                }

                return (null, null);
            }
            catch (JsonException)
            {
                // Text that is not valid JSON yields (null, null) instead of throwing.
                return (null, null);
            }
        }

        /// <inheritdoc />
        public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes)
        {
            // Binary frames are never routed to a stream.
            return (null, null);
        }

        /// <inheritdoc />
        public string? CreatePingMessage()
        {
            return OkxWebSocketConstants.PingMessage;
        }

        /// <inheritdoc />
        public TimeSpan PingInterval => TimeSpan.FromSeconds(15);

        /// <inheritdoc />
        public bool IsPongMessage(string text)
        {
            // Plain string equality, with no trimming or case folding.
            return text == OkxWebSocketConstants.PongMessage;
        }

        /// <summary>
        /// Public channel names: trades on the business endpoint, the order book on the public one.
        /// </summary>
        public static class Channels
        {
            public const string Trades = "trades-all";
            public const string Books = "books";
        }

        /// <summary>
        /// Relative REST path of the candle history of one instrument.
        /// </summary>
        public static string GetHistoryCandlesPath(string instId, string bar, int limit)
        {
            // The arguments are inserted without URL encoding.
            return $"/api/v5/market/history-candles?instId={instId}&bar={bar}&limit={limit}";
        }

        /// <summary>
        /// Builds a canonical stream key from channel and instId.
        /// </summary>
        public static string BuildStreamKey(string channel, string instId)
        {
            return $"{channel}{StreamKeySeparator}{instId}";
        }

        private static (string channel, string instId) ParseStreamKey(string streamKey)
        {
            // Splits at the first separator, so "a:b:c" gives ("a", "b:c"); a key with no
            // separator becomes the channel with an empty instId.
            var sep = streamKey.IndexOf(StreamKeySeparator);
            if (sep < 0)
            {
                return (streamKey, string.Empty);
            }

            return (streamKey[..sep], streamKey[(sep + 1)..]);
        }
    }
}
