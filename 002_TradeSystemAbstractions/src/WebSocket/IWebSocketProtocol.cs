using System.Text.Json;

namespace TradeSystem.Abstractions.WebSocket;

/// <summary>
/// Protocol interface for per-stream IWebSocketClient instances.
/// </summary>
public interface IWebSocketProtocol
{
    /// <summary>
    /// Each message covers exactly one stream; the caller supplies requestId.
    /// </summary>
    string CreateSubscribeMessage(string stream, int requestId);
    string CreateUnsubscribeMessage(string stream, int requestId);
    /// <summary>
    /// Извлекает имя стрима из корневого JSON.
    /// </summary>
    string? ExtractStreamName(JsonElement root);
    /// <summary>
    /// Unlike the stream name, the payload is never nullable.
    /// </summary>
    string ExtractPayload(JsonElement root);
}
