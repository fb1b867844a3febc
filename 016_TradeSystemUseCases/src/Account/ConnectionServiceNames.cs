using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Account;

// Connection-service names of the private streams (the ConnectionStatusInfo.ServiceName each one
// publishes) and the exchange names their resync runs under. PrivateStreamResyncCoordinator maps
// the first to the second; a service name that matches none of these never starts a resync.
// A private stream whose client takes its service name from the caller is given its exchange
// name (…ExchangeNameValue) or the name below.

/// <summary>
/// Exchanges whose resync key is the exchange name itself (used through nameof).
/// </summary>
public enum ExchangeType
{
    Binance,
    Bybit,
    Okx,
}

public static class BinanceConnectionServiceNames
{
    public const string WebSocketStreams = "Binance WebSocket Streams";
    public const string UserData = "Binance User Data";
    public const string PositionStream = "Binance Position Stream";
    public const string PositionRisk = "Binance Position Risk";
}

public static class BybitConnectionServiceNames
{
    public const string WebSocketStreams = "Bybit WebSocket Streams";

    /// <summary>The name BybitPrivateWebSocketClient publishes once it has connected.</summary>
    public const string UserData = "Bybit Private WebSocket connected";

    public const string PositionStream = "Bybit Position Stream";
    public const string PositionRisk = "Bybit Position Risk";
}

public static class MexcConnectionServiceNames
{
    public const string PositionStream = "Mexc Position Stream";
}

public static class GateIoConnectionServiceNames
{
    public const string PositionStream = "GateIo Position Stream";
}

public static class OkxConnectionServiceNames
{
    /// <summary>The name OkxPrivateWebSocketClient publishes once it has connected.</summary>
    public const string Private = "OKX 私有 WS";

    public const string PositionRisk = "OKX Position Risk";
}

public static class BinancePositionStreamService
{
    public const string ExchangeNameValue = ExchangeIds.Binance;
}

public static class BybitPositionStreamService
{
    public const string ExchangeNameValue = ExchangeIds.Bybit;
}

public static class MexcPositionStreamService
{
    public const string ExchangeNameValue = ExchangeIds.Mexc;
}

public static class GateIoPositionStreamService
{
    public const string ExchangeNameValue = "GateIo";
}

public static class BinancePositionRiskHydrator
{
    public const string ExchangeNameValue = ExchangeIds.Binance;
}

public static class BybitPositionRiskHydrator
{
    public const string ExchangeNameValue = ExchangeIds.Bybit;
}

public static class OkxPositionRiskHydrator
{
    public const string ExchangeNameValue = ExchangeIds.Okx;
}
