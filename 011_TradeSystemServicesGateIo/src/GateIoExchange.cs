namespace TradeSystem.Services.GateIo;

public static class GateIoExchange
{
    public const string Id = "GateIo";
    /// <summary>
    /// REST paths such as "/api/v4/spot/tickers" are relative to this base.
    /// </summary>
    public const string BaseRestUrl = "https://api.gateio.ws";

    /// <summary>Spot API v4 WebSocket (с конечным слешем).</summary>
    public const string SpotWsUrl = "wss://api.gateio.ws/ws/v4/";

    /// <summary>Futures USDT v4 WebSocket.</summary>
    public const string FuturesWsUrl = "wss://fx-ws.gateio.ws/v4/ws/usdt";

    /// <summary>Заголовок Gate для дробного представления размера.</summary>
    public const string SizeDecimalHeader = "X-Gate-Size-Decimal";
}
