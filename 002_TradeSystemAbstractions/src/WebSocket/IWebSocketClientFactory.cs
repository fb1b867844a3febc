namespace TradeSystem.Abstractions.WebSocket;

/// <summary>
/// Creates IWebSocketClient instances for connection pool.
/// </summary>
public interface IWebSocketClientFactory
{
    /// <summary>
    /// Creates a new IWebSocketClient with specified pool index.
    /// </summary>
    /// <param name="poolIndex">0-based index of this connection in the pool.</param>
    IWebSocketClient Create(int poolIndex);
}
