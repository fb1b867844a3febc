using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using TradeSystem.Abstractions.WebSocket;

namespace TradeSystem.Services.Common.Streams;

/// <summary>
/// Decorates an <see cref="IExchangeProtocol"/> with a stricter per-connection cap. The
/// wrapped protocol's cap can never be exceeded — the cap is the minimum of the two — so
/// this only *restricts*. Every other member is passed through to the wrapped protocol.
/// </summary>
public sealed class CappedStreamsProtocol : IExchangeProtocol
{
    private readonly IExchangeProtocol _inner;
    private readonly int _cap;

    /// <summary>
    /// The explicit cap is stored as given. MaxStreamsPerConnection clamps it against the wrapped
    /// protocol's cap on every read.
    /// </summary>
    public CappedStreamsProtocol(IExchangeProtocol inner, int maxStreamsPerConnection)
    {
        _inner = inner;
        _cap = maxStreamsPerConnection;
    }

    public string ExchangeId => _inner.ExchangeId;

    /// <summary>The binding constraint — the tighter cap, wrapped protocol or explicit.</summary>
    public int MaxStreamsPerConnection => Math.Min(_cap, _inner.MaxStreamsPerConnection);

    public int MaxStreamsPerSubscribeMessage => _inner.MaxStreamsPerSubscribeMessage;
    public int MaxStreamsPerCombinedUrl => _inner.MaxStreamsPerCombinedUrl;

    public IReadOnlyList<string> CreateSubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        => _inner.CreateSubscribeMessages(streams, nextRequestId);

    public IReadOnlyList<string> CreateUnsubscribeMessages(IReadOnlyCollection<string> streams, Func<int> nextRequestId)
        => _inner.CreateUnsubscribeMessages(streams, nextRequestId);

    public string BuildCombinedStreamUrl(string baseUrl, IReadOnlyCollection<string> streams)
        => _inner.BuildCombinedStreamUrl(baseUrl, streams);

    public (string? streamName, string jsonPayload) ParseTextMessage(string text) => _inner.ParseTextMessage(text);

    public (string? streamName, string jsonPayload) ParseBinaryMessage(ReadOnlyMemory<byte> bytes) => _inner.ParseBinaryMessage(bytes);

    public TimeSpan SubscribeMessageThrottle => _inner.SubscribeMessageThrottle;

    public string? CreatePingMessage() => _inner.CreatePingMessage();

    public TimeSpan PingInterval => _inner.PingInterval;

    public bool IsPongMessage(string text) => _inner.IsPongMessage(text);

    public string? GetHeartbeatReply(ReadOnlyMemory<byte> rawBytes, string decodedText) => _inner.GetHeartbeatReply(rawBytes, decodedText);

    public string? GetSystemMessageError(string decodedText) => _inner.GetSystemMessageError(decodedText);

    public string DecodeBinarySystemMessage(ReadOnlyMemory<byte> bytes) => _inner.DecodeBinarySystemMessage(bytes);

    public IReadOnlyDictionary<string, string>? HandshakeHeaders => _inner.HandshakeHeaders;
}
