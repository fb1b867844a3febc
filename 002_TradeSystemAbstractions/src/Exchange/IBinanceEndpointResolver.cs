namespace TradeSystem.Abstractions.Exchange;

/// <summary>
/// Resolves Binance URLs based on current environment (live vs demo).
/// When demo is active, all URLs point to demo-trading endpoints.
/// </summary>
public interface IBinanceEndpointResolver
{
    /// <summary>
    /// True while demo mode is active, in which case every URL below points to demo-trading
    /// endpoints instead of live ones.
    /// </summary>
    bool IsDemoActive { get; }

    // Spot
    string GetSpotRestUrl();
    /// <summary>
    /// Market data streams for spot, as opposed to the request/response WebSocket API URL below.
    /// </summary>
    string GetSpotStreamUrl();
    /// <summary>
    /// Spot WebSocket API used for request/response calls, kept separate from the stream URL above.
    /// </summary>
    string GetSpotWebSocketApiUrl();

    // Futures
    string GetFuturesRestUrl();
    
    /// <summary>Market streams + wss://fstream.binance.com/ws (forceSubscribe / sendRequest)</summary>
    string GetFuturesMarketStreamUrl();

    /// <summary>Public streams (depth, bookTicker, markPrice)</summary>
    string GetFuturesPublicStreamUrl();

    /// <summary>Private streams (userData via WebSocket API)</summary>
    string GetFuturesPrivateStreamUrl();

    // WebSocket API
    // Use GetFuturesMarketStreamUrl for market streams, GetFuturesPrivateStreamUrl for private streams
    string GetFuturesWebSocketApiUrl();
}
