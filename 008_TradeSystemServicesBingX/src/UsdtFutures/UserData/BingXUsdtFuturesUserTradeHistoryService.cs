/*
 * Fetches the user's USDT-M futures fill history from BingX for a single symbol through an
 * inherited signed GET request and turns each returned fill into a trade. It checks the symbol
 * first, then resolves the time window, loads stored credentials and builds the query. It returns
 * an empty list when credentials are missing or invalid, when the API reports that something does
 * "not exist", or when no fills come back.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;
using TradeSystem.Services.BingX.UsdtFutures.UserData.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.UserData;

/// <summary>
/// Сервис истории торговых заполнений BingX для USDT-M Futures (Swap).
///
/// <b>symbol обязателен</b>. Если <c>startTime</c> не задан, окно выборки —
/// <c>DefaultWindow</c> (7 дней) до <c>endTime</c> (по умолчанию — текущее время).
/// </summary>
public sealed partial class BingXUsdtFuturesUserTradeHistoryService : BingXAuthenticatedHttpService, IUserTradeHistoryService
{
	private static readonly TimeSpan DefaultWindow = TimeSpan.FromDays(7);

	private readonly ICredentialStorage _credentialStorage;

	/// <inheritdoc />
	protected override string MarketTypeLabel => "Swap";

	/// <inheritdoc />
	public string ExchangeId => BingXExchange.Id;

	/// <inheritdoc />
	public MarketType MarketType => MarketType.Futures;

	/// <summary>BingX требует symbol в каждом запросе fillHistory.</summary>
	public bool RequiresSymbol => true;

	public BingXUsdtFuturesUserTradeHistoryService(
		HttpClient httpClient,
		ICredentialStorage credentialStorage,
		ILogger<BingXUsdtFuturesUserTradeHistoryService> logger,
		IServerTimeSynchronizer timeSynchronizer)
		: base(httpClient, logger, timeSynchronizer)
	{
		_credentialStorage = credentialStorage;
	}

	public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
		string? symbol = null,
		long? startTime = null,
		long? endTime = null,
		int limit = 500)
	{
		// The symbol check runs before any credential lookup or network call, so a missing symbol
		// always fails fast.
		if (string.IsNullOrEmpty(symbol))
		{
			throw new ArgumentException("BingX Swap fillHistory требует symbol", nameof(symbol));
		}

		var endTs = endTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// With no bounds and a current time of 1,000,000,000 ms, the start becomes 1,000,000,000 −
		// 604,800,000 = 395,200,000.
		var startTs = startTime ?? endTs - (long)DefaultWindow.TotalMilliseconds;

		Logger.LogInformation(
			"[Service] [BingX] [Swap] [TradeHistory] Запрос истории: Symbol={Symbol}, Start={Start}, End={End}, Limit={Limit}",
			symbol, startTs, endTs, limit);

		ExchangeCredentials? credentials = await _credentialStorage.Get(BingXExchange.Id);
		if (credentials == null || !credentials.IsValid)
		{
			Logger.LogWarning(
				"[Service] [BingX] [Swap] [TradeHistory] Нет валидных credentials — пустой результат");
			return Array.Empty<IUserTrade>();
		}

		// The page size is clamped, so a limit of 0 or below becomes 1 and anything above MaxLimit
		// is capped.
		var queryParams = new Dictionary<string, string>
		{
			["symbol"] = symbol,
			["startTs"] = startTs.ToString(),
			["endTs"] = endTs.ToString(),
			["pageSize"] = Math.Clamp(limit, 1, MaxLimit).ToString()
		};

		BingXApiResponse<BingXUsdtFuturesFillHistoryData> response;
		try
		{
			response = await GetSigned<BingXUsdtFuturesFillHistoryData>(
				FillHistoryEndpoint, queryParams, credentials);
		}
		catch (BingXApiException ex) when (ex.Message.Contains("not exist", StringComparison.OrdinalIgnoreCase))
		{
			return Array.Empty<IUserTrade>();
		}

		var fills = response.Data?.EffectiveFills;
		if (fills == null || fills.Count == 0)
		{
			return Array.Empty<IUserTrade>();
		}

		var trades = new List<IUserTrade>(fills.Count);

		foreach (var dto in fills)
		{
			// FromDto can return null, and those fills are skipped, so the result may hold fewer
			// items than fills.Count.
			BingXUsdtFuturesUserTrade? trade = BingXUsdtFuturesUserTrade.FromDto(dto);
			if (trade != null)
			{
				trades.Add(trade);
			}
		}

		return trades;
	}
}
