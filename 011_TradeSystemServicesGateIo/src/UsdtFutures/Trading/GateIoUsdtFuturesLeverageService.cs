/*
 * Reads and changes leverage for Gate USDT futures positions. Reads go through QueryPositionAsync,
 * which loads the position with the stored credentials and returns null when they are missing or
 * any error occurs. ParsePosition turns the position JSON into a cross flag, an effective leverage
 * and a maximum. GetMaxLeverage falls back to the contract endpoint on _publicHttp when the
 * position gives no maximum. ChangeLeverage reads the position first to keep its cross or isolated
 * setting, posts the new value, and reports the leverage the exchange returns.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;

namespace TradeSystem.Services.GateIo.UsdtFutures.Trading;

/// <summary>
/// Чтение и смена кредитного плеча Gate USDT-фьючерсов
/// (<see cref="ILeverageService"/>).
///
/// Модель Gate: leverage = 0 означает cross, и тогда действующее плечо
/// задаёт cross_leverage_limit. Максимальное плечо берётся из позиции,
/// а при её отсутствии — из публичного описания контракта.
/// </summary>
public sealed class GateIoUsdtFuturesLeverageService : ILeverageService
{
    private const string ExchangeLabel = "Gate";

    private readonly GateIoAuthenticatedHttpService _http;
    /// <summary>
    /// Requests on this client use a relative path, so it needs a BaseAddress. Without one GetAsync
    /// throws, which QueryContractMaxAsync catches and turns into null.
    /// </summary>
    private readonly HttpClient _publicHttp;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<GateIoUsdtFuturesLeverageService> _logger;

    public string ExchangeId => "GateIo";
    public MarketType MarketType => MarketType.Futures;

    public GateIoUsdtFuturesLeverageService(
        GateIoAuthenticatedHttpService http,
        HttpClient publicHttp,
        ICredentialStorage credentialStorage,
        ILogger<GateIoUsdtFuturesLeverageService> logger)
    {
        _http = http;
        _publicHttp = publicHttp;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public async Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var position = await QueryPositionAsync(symbol, cancellationToken);
        // The position maximum is used only when it is positive. With no position, no credentials
        // or a zero maximum, the contract description is asked instead.
        if (position is not null && position.Max > 0)
            return position.Max;

        return await QueryContractMaxAsync(symbol, cancellationToken);
    }

    public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var position = await QueryPositionAsync(symbol, cancellationToken);
        // An effective value of 0 becomes null, for example a cross position without
        // cross_leverage_limit.
        return position is null || position.Effective <= 0 ? null : position.Effective;
    }

    public async Task<LeverageChangeResult> ChangeLeverage(string symbol, int leverage, CancellationToken cancellationToken = default)
    {
        // Zero and negative values are rejected before any request, since a leverage of 0 would
        // put the position in cross mode.
        if (leverage <= 0)
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageMin", leverage));

        // Loaded here to fail early with a message; QueryPositionAsync loads the credentials again
        // on its own.
        var credentials = await _credentialStorage.Get("GateIo");
        if (credentials is null || !credentials.IsValid)
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            var position = await QueryPositionAsync(symbol, cancellationToken);
            // If the position cannot be read, it is treated as isolated and a plain leverage value
            // is sent.
            var isCross = position?.IsCross ?? false;

            // For cross, leverage stays 0 and the requested value goes into the limit, so the
            // position stays cross. For example, 10 gives {leverage "0", cross_leverage_limit
            // "10"} for cross and {leverage "10"} otherwise.
            var body = isCross
                ? new Dictionary<string, string>
                {
                    ["leverage"] = "0",
                    ["cross_leverage_limit"] = leverage.ToString(CultureInfo.InvariantCulture)
                }
                : new Dictionary<string, string>
                {
                    ["leverage"] = leverage.ToString(CultureInfo.InvariantCulture)
                };

            using var doc = await _http.PostAsync("/futures/usdt/positions/" + symbol + "/leverage", body, null, credentials, cancellationToken);
            var updated = ParsePosition(doc.RootElement);
            // The value the exchange reports wins. If the response cannot be parsed or shows 0,
            // the requested value is reported instead.
            var applied = updated is not null && updated.Effective > 0 ? updated.Effective : leverage;

            _logger.LogInformation(
                "[Service] [GateIo] [Futures] [Leverage] {Symbol}: плечо {Leverage} применено (cross={Cross}, факт={Applied})",
                symbol, leverage, isCross, applied);

            return LeverageChangeResult.Succeeded(applied, 0m);
        }
        catch (GateIoApiException ex)
        {
            _logger.LogWarning(
                "[Service] [GateIo] [Futures] [Leverage] Биржа отклонила смену плеча {Symbol}: {Label} {Message}",
                symbol, ex.ErrorCode, ex.Message);
            // Exchange rejections are mapped through GateIoTradingErrors; other failures below
            // pass the raw exception message.
            return LeverageChangeResult.Failed(GateIoTradingErrors.ToMessage(ex, "Trading.Error.LeverageError", ExchangeLabel));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [Leverage] Ошибка смены плеча {Symbol}", symbol);
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageError", ex.Message));
        }
    }

    private async Task<PositionLeverage> QueryPositionAsync(string symbol, CancellationToken cancellationToken)
    {
        // Without valid credentials callers get null, the same as for an absent position.
        var credentials = await _credentialStorage.Get("GateIo");
        if (credentials is null || !credentials.IsValid)
            return null;

        try
        {
            using var doc = await _http.GetAsync("/futures/usdt/positions/" + symbol, null, credentials, cancellationToken);
            return ParsePosition(doc.RootElement);
        }
        catch (GateIoApiException ex)
        {
            // API rejections are logged at Debug and other failures at Warning; both return null.
            _logger.LogDebug(
                "[Service] [GateIo] [Futures] [Leverage] Позиция {Symbol} недоступна: {Label} {Message}",
                symbol, ex.ErrorCode, ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [GateIo] [Futures] [Leverage] Ошибка запроса позиции {Symbol}", symbol);
            return null;
        }
    }

    private static PositionLeverage ParsePosition(JsonElement position)
    {
        if (position.ValueKind != JsonValueKind.Object)
            return null;

        var leverage = GateIoJson.ReadDecimalOrDefault(position, "leverage");
        // A leverage of zero or below marks cross, and the effective value then comes from
        // cross_leverage_limit. For example, leverage "0" with limit "25" gives cross and 25,
        // while leverage "12.5" gives isolated and 12.
        var isCross = leverage <= 0m;
        var effective = isCross ? GateIoJson.ReadDecimalOrDefault(position, "cross_leverage_limit") : leverage;
        var max = GateIoJson.ReadDecimalOrDefault(position, "leverage_max");
        // Truncation drops fractions, so 12.9 becomes 12.
        return new PositionLeverage(isCross, (int)decimal.Truncate(effective), (int)decimal.Truncate(max));
    }

    private async Task<int?> QueryContractMaxAsync(string symbol, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _publicHttp.GetAsync("/api/v4/futures/usdt/contracts/" + symbol, cancellationToken);
            // A non-success status returns null without logging; only exceptions reach the warning
            // below.
            if (!response.IsSuccessStatusCode)
                return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var max = GateIoJson.ReadDecimalOrDefault(doc.RootElement, "leverage_max");
            // A zero or negative maximum is reported as null, not as 0.
            return max > 0m ? (int)decimal.Truncate(max) : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [GateIo] [Futures] [Leverage] Не удалось прочитать leverage_max контракта {Symbol}", symbol);
            return null;
        }
    }

    /// <summary>
    /// Effective and Max are whole numbers, and 0 means the value was not reported.
    /// </summary>
    private sealed record PositionLeverage(bool IsCross, int Effective, int Max);
}
