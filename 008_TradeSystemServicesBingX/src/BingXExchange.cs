namespace TradeSystem.Services.BingX;

/// <summary>
/// Константы BingX.
/// </summary>
public static class BingXExchange
{
	/// <summary>
	/// Exchange key used both as this service's ExchangeId and to look up stored credentials, so
	/// changing it orphans saved keys.
	/// </summary>
	public const string Id = "BingX";

	/// <summary>REST base URL.</summary>
	public const string BaseRestUrl = "https://open-api.bingx.com";

	/// <summary>Public market-data WebSocket для Spot.</summary>
	public const string SpotWsUrl = "wss://open-api-ws.bingx.com/market";

	/// <summary>Public market-data WebSocket для USDT-M Futures (Swap).</summary>
	public const string SwapWsUrl = "wss://open-api-swap.bingx.com/swap-market";
}
