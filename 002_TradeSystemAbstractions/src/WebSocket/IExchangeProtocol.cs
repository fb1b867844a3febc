using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TradeSystem.Abstractions.WebSocket;

/// <summary>
/// Protocol adapter for a specific exchange WebSocket API.
/// Provides methods to create subscribe/unsubscribe messages and parse received data.
/// </summary>
public interface IExchangeProtocol
{
    /// <summary>
    /// Exchange identifier.
    /// </summary>
    string ExchangeId { get; }
    
    /// <summary>
    /// Maximum simultaneous streams allowed per WS connection.
    /// </summary>
    int MaxStreamsPerConnection { get; }
    
    /// <summary>
    /// Maximum streams per single SUBSCRIBE message.
    /// </summary>
    int MaxStreamsPerSubscribeMessage { get; }
    
    /// <summary>
    /// Maximum combined streams in a combined-stream URL.
    /// </summary>
    int MaxStreamsPerCombinedUrl { get; }
    
    /// <summary>
    /// Creates SUBSCRIBE message(s) for the given streams.
    /// </summary>
    IReadOnlyList<string> CreateSubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId);
    
    /// <summary>
    /// Creates UNSUBSCRIBE message(s) for the streams being removed.
    /// </summary>
    IReadOnlyList<string> CreateUnsubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId);
    
    /// <summary>
    /// Builds combined-stream URL from base URL and a list of streams.
    /// </summary>
    string BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams);
    
    /// <summary>
    /// Parses an incoming text frame and extracts stream name + JSON payload.
    /// </summary>
    (string? streamName, string jsonPayload) ParseTextMessage(string text);
    
    /// <summary>
    /// Parses an incoming binary frame.
    /// </summary>
    (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes);

    /// <summary>
    /// Delay between consecutive SUBSCRIBE/UNSUBSCRIBE messages inside one connection.
    /// </summary>
    TimeSpan SubscribeMessageThrottle { get; }

    /// <summary>
    /// Creates a PING message for this exchange's protocol.
    /// Returns null if the exchange protocol doesn't support keep-alive pings.
    /// </summary>
    string? CreatePingMessage();

    /// <summary>
    /// Interval for sending protocol-level PING messages over this WebSocket.
    /// </summary>
    TimeSpan PingInterval { get; }

    /// <summary>
    /// Checks if a received text message is a PONG response.
    /// </summary>
    bool IsPongMessage(string text);

    /// <summary>
    /// Reply to a server heartbeat frame, or null when the frame is no heartbeat.
    /// </summary>
    string? GetHeartbeatReply(ReadOnlyMemory<byte> rawBytes, string? decodedText) => null;

    /// <summary>
    /// Error carried by a system message (a failed subscribe acknowledgement), or null.
    /// </summary>
    string? GetSystemMessageError(string decodedText) => null;

    /// <summary>
    /// Text of a binary system message, or null when the protocol has none.
    /// </summary>
    string? DecodeBinarySystemMessage(ReadOnlyMemory<byte> bytes) => null;

    /// <summary>
    /// Extra headers for the WebSocket handshake, or null.
    /// </summary>
    IReadOnlyDictionary<string, string>? HandshakeHeaders => null;
}
