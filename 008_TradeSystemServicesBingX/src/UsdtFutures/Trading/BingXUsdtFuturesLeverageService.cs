/*
 * Reads and changes the leverage of a BingX USDT-M futures symbol through one signed endpoint: a
 * signed GET for reading and a signed POST for changing. Credentials are fetched from storage
 * under "BingX" on every call. Both getters go through QueryLeverage, which turns missing
 * credentials, any exception or missing data into null, and they return only long-side values.
 * ChangeLeverage never throws: it reports invalid input, missing credentials, exchange rejections
 * and other errors as failed results.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.UsdtFutures.Trading;

/// <summary>
/// Сервис плеча для фьючерсов BingX USDT-M.
/// Endpoint: /openApi/swap/v2/trade/leverage
/// </summary>
public sealed class BingXUsdtFuturesLeverageService : BingXAuthenticatedHttpService, ILeverageService
{
    /// <summary>
    /// The same path serves both the GET query and the POST change.
    /// </summary>
    private const string LeverageEndpoint = "/openApi/swap/v2/trade/leverage";

    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel => "Swap";

    public string ExchangeId => "BingX";
    public MarketType MarketType => MarketType.Futures;

    public BingXUsdtFuturesLeverageService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BingXUsdtFuturesLeverageService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    /// <summary>
    /// Returns the long-side maximum, e.g. maxLongLeverage 125 gives 125, while 0 or a failed query
    /// gives null.
    /// </summary>
    public async Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var data = await QueryLeverage(symbol, cancellationToken);
        // When data is null the lifted comparison is false, so the result is null rather than an
        // exception.
        return data?.MaxLongLeverage > 0 ? data.MaxLongLeverage : null;
    }

    /// <summary>
    /// Reports the long-side value only; ShortLeverage is read but not used here.
    /// </summary>
    public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var data = await QueryLeverage(symbol, cancellationToken);
        return data?.LongLeverage > 0 ? data.LongLeverage : null;
    }

    public async Task<LeverageChangeResult> ChangeLeverage(string symbol, int leverage, CancellationToken cancellationToken = default)
    {
        // Zero or negative leverage is rejected before credentials are read or any request is
        // sent.
        if (leverage <= 0)
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageMin", leverage));

        var creds = await _credentialStorage.Get(ExchangeId);
        if (creds is null || !creds.IsValid)
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeId));

        try
        {
            // Side is sent as "BOTH" instead of a single long or short side.
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["side"] = "BOTH",
                ["leverage"] = leverage.ToString()
            };

            // The response body is not inspected; success means only that no exception was thrown.
            await PostSigned<BingXLeverageDto>(LeverageEndpoint, parameters, creds, cancellationToken);

            Logger.LogInformation("[Service] [BingX] [Swap] [Leverage] Плечо изменено: {Symbol} → {Leverage}x", symbol, leverage);

            // The result carries the requested value, not one read back from the exchange.
            return LeverageChangeResult.Succeeded(leverage, 0m);
        }
        catch (BingXApiException ex)
        {
            Logger.LogWarning("[Service] [BingX] [Swap] [Leverage] Смена плеча отклонена: code={Code}, msg={Msg}", ex.ErrorCode, ex.Message);
            // An exchange rejection passes its raw message as the reason, while other exceptions
            // are wrapped in the localized "Trading.Error.LeverageError" key.
            return LeverageChangeResult.Failed(ex.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Service] [BingX] [Swap] [Leverage] Ошибка смены плеча");
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageError", ex.Message));
        }
    }

    /// <summary>
    /// Returns null when credentials are missing or invalid, when the request throws, or when the
    /// response has no data; callers treat all three as unknown.
    /// </summary>
    private async Task<BingXLeverageDto?> QueryLeverage(string symbol, CancellationToken cancellationToken)
    {
        try
        {
            var creds = await _credentialStorage.Get(ExchangeId);
            if (creds is null || !creds.IsValid)
                return null;

            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol
            };

            var response = await GetSigned<BingXLeverageDto>(LeverageEndpoint, parameters, creds, cancellationToken);
            return response.Data;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [BingX] [Swap] [Leverage] Ошибка запроса плеча: {Symbol}", symbol);
            return null;
        }
    }

    /// <summary>
    /// AllowReadingFromString lets each leverage field parse whether the JSON sends it as a number
    /// or as a quoted string.
    /// </summary>
    public sealed class BingXLeverageDto
    {
        [JsonPropertyName("longLeverage")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int LongLeverage { get; set; }

        [JsonPropertyName("shortLeverage")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int ShortLeverage { get; set; }

        [JsonPropertyName("maxLongLeverage")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int MaxLongLeverage { get; set; }

        [JsonPropertyName("maxShortLeverage")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int MaxShortLeverage { get; set; }
    }
}
