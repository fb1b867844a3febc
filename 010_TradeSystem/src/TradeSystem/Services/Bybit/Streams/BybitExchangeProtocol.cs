/*
 * Describes how to talk to Bybit V5 websocket streams. It sets how many stream names go into each
 * subscribe or unsubscribe message, how fast those messages may be sent, how incoming data is
 * recognised and what is sent as a ping. Only two instances exist, Spot and Linear, and they
 * differ in batch size and throttle. Outgoing messages are built by splitting the stream list into
 * fixed-size batches, and incoming text is reduced to a topic name plus the untouched JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using TradeSystem.Abstractions.WebSocket;
using static App.Text.StringTable;

namespace TradeSystem.Services.Bybit.Streams;

/// <summary>
/// Protocol definition for Bybit V5 Websocket streams.
/// </summary>
public sealed class BybitExchangeProtocol : IExchangeProtocol
{
    private readonly int _batchSize;
    private readonly TimeSpan _subscribeMessageThrottle;

    /// <summary>
    /// Spot sends at most 10 stream names per message with 50 ms between messages; Linear allows
    /// 500 per message with 100 ms between them.
    /// </summary>
    public static readonly BybitExchangeProtocol Spot = new BybitExchangeProtocol(10, 50);
    public static readonly BybitExchangeProtocol Linear = new BybitExchangeProtocol(500, 100);

    private BybitExchangeProtocol(int batchSize, int throttleMs)
    {
        _batchSize = batchSize;
        _subscribeMessageThrottle = TimeSpan.FromMilliseconds(throttleMs);
    }

    public string ExchangeId => GetString31();

    /// <summary>
    /// Fixed for both instances, unlike the per-message batch size.
    /// </summary>
    public int MaxStreamsPerConnection => 2000;

    public int MaxStreamsPerSubscribeMessage => _batchSize;

    /// <summary>
    /// Bybit does not support combined stream URLs. URLs are established explicitly without query params.
    /// </summary>
    public int MaxStreamsPerCombinedUrl => 0;

    public TimeSpan SubscribeMessageThrottle => _subscribeMessageThrottle;

    public IReadOnlyList<string> CreateSubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
    {
        return CreateSubOrUnsubMessages(GetString32(), streams);
    }

    public IReadOnlyList<string> CreateUnsubscribeMessages(
        IReadOnlyCollection<string> streams,
        Func<int> nextRequestId)
    {
        return CreateSubOrUnsubMessages(GetString33(), streams);
    }

    /// <summary>
    /// Streams are taken in enumeration order and cut into full batches plus one remainder; for
    /// example, 23 Spot streams give three messages of 10, 10 and 3 names. An empty collection
    /// returns an empty array.
    /// </summary>
    private IReadOnlyList<string> CreateSubOrUnsubMessages(string op, IReadOnlyCollection<string> streams)
    {
        if (streams.Count == 0) return Array.Empty<string>();

        var batchSize = MaxStreamsPerSubscribeMessage;
        var messages = new List<string>();
        var currentBatch = new List<string>(batchSize);
        
        foreach (var stream in streams)
        {
            currentBatch.Add(stream);
            if (currentBatch.Count >= batchSize)
            {
                messages.Add(CreateBatchMessage(op, currentBatch));
                // The list can be cleared and reused because CreateBatchMessage has already copied
                // the batch into a string.
                currentBatch.Clear();
            }
        }
        if (currentBatch.Count > 0)
        {
            messages.Add(CreateBatchMessage(op, currentBatch));
        }
        return messages;
    }

    /// <summary>
    /// Writes a fixed prefix, the operation and a fixed middle part, then each name wrapped in
    /// double quotes and separated by commas, then a fixed suffix; names are inserted as given.
    /// </summary>
    private static string CreateBatchMessage(string op, List<string> batch)
    {
        var sb = new StringBuilder();
        sb.Append(GetString34()).Append(op).Append(GetString35());
        for (int i = 0; i < batch.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"').Append(batch[i]).Append('"');
        }
        sb.Append(GetString36());
        return sb.ToString();
    }

    public string BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams)
    {
        // Returns null for every input, matching the MaxStreamsPerCombinedUrl value of 0.
        return null;
    }

    public (string StreamName, string RawJson) ParseTextMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;

            if (root.TryGetProperty(GetString9(), out _))
            {
                // Subscription or pong acknowledgment response
                return (null, null);
            }

            if (root.TryGetProperty(GetString18(), out var topicProp))
            {
                var topicStr = topicProp.GetString();
                // A JSON null topic is treated like an unrecognised message.
                if (topicStr == null) return (null, null);

                // The topic string is the stream identifier, and we pass the raw JSON,
                // because Bybit sends topic and data inside the same payload object!
                return (topicStr, text);
            }

            return (null, null);
        }
        catch (JsonException)
        {
            // Text that is not valid JSON is dropped as (null, null) instead of throwing.
            return (null, null);
        }
    }

    public (string StreamName, string RawJson) ParseBinaryMessage(ReadOnlyMemory<byte> bytes)
    {
        // Bybit V5 sends plain JSON, so binary messages are not parsed.
        return (null, null);
    }

    public string CreatePingMessage()
    {
        return GetString26();
    }

    /// <summary>
    /// A ping is expected every 20 seconds for both instances.
    /// </summary>
    public TimeSpan PingInterval => TimeSpan.FromSeconds(20);

    /// <summary>
    /// A plain substring check, so the marker is matched anywhere in the text without parsing.
    /// </summary>
    public bool IsPongMessage(string text) => text.Contains(GetString37());
}
