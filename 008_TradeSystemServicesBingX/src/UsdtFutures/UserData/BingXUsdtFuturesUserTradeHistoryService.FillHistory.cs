namespace TradeSystem.Services.BingX.UsdtFutures.UserData;

/// <summary>
/// Endpoint истории заполнений BingX Swap (fillHistory) и предел размера страницы.
/// </summary>
public sealed partial class BingXUsdtFuturesUserTradeHistoryService
{
	private const string FillHistoryEndpoint = "/openApi/swap/v1/trade/fillHistory";

	/// <summary>Наибольший pageSize, который принимает fillHistory.</summary>
	private const int MaxLimit = 1000;
}
