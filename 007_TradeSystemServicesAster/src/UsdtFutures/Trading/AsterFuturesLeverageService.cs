/*
 * Reads and changes USDT-M futures leverage for one symbol on Aster through three methods, each of
 * which looks up credentials stored under the exchange label. The maximum comes from the signed
 * bracket endpoint, the current value comes from the position service, and a change is sent as a
 * signed POST. The two read methods log any error other than cancellation as a warning and return
 * null. The change method instead returns a failed result carrying a localisation key.
 * Cancellation is always rethrown to the caller.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Common.Trading;
using TradeSystem.Services.Aster.UsdtFutures.Position;

namespace TradeSystem.Services.Aster.UsdtFutures.Trading;

/// <summary>
/// Плечо Aster USDT-M Futures.
/// </summary>
/// <remarks>
/// <para><b>Смена:</b> <c>POST /fapi/v3/leverage</c>.</para>
/// <para><b>Лимит:</b> <c>GET /fapi/v3/leverageBrackets</c> — максимальное плечо берётся как
/// наибольшее <c>initialLeverage</c> среди ступеней пары.</para>
/// <para><b>Текущее:</b> показатель <c>leverage</c> позиции пары.</para>
/// </remarks>
public sealed class AsterFuturesLeverageService : ILeverageService
{
    private const string LeveragePath = "/fapi/v3/leverage";
    private const string BracketsPath = "/fapi/v3/leverageBrackets";

    private const string ExchangeLabel = "Aster";

    /// <summary>
    /// Prefix concatenated in front of each log template in this class.
    /// </summary>
    private const string Tag = "[Service] [Aster] [Futures] [Leverage]";
    private readonly AsterAuthenticatedHttpService _http;
    private readonly AsterFuturesPositionRestService _positions;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<AsterFuturesLeverageService> _logger;

    public string ExchangeId => ExchangeLabel;
    public MarketType MarketType => MarketType.Futures;

    public AsterFuturesLeverageService(
        AsterAuthenticatedHttpService http,
        AsterFuturesPositionRestService positions,
        ICredentialStorage credentialStorage,
        ILogger<AsterFuturesLeverageService> logger)
    {
        _http = http;
        _positions = positions;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var creds = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        // Missing or invalid credentials and an empty symbol all return null without a request,
        // the same value as a pair that has no brackets.
        if (creds == null || !creds.IsValid || string.IsNullOrEmpty(symbol)) return null;

        try
        {
            using var doc = await _http.GetAsync(BracketsPath,
                new Dictionary<string, string> { ["symbol"] = symbol },
                creds, cancellationToken).ConfigureAwait(false);

            var root = doc.RootElement;

            // Если ответ — массив по парам, берём запись нужной пары; максимальное плечо —
            // наибольшее initialLeverage среди её ступеней.
            var entry = root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray().FirstOrDefault(
                    e => string.Equals(AsterJson.ReadString(e, "symbol"), symbol,
                        StringComparison.OrdinalIgnoreCase))
                : root;

            if (entry.ValueKind != JsonValueKind.Object ||
                !entry.TryGetProperty("brackets", out var brackets) ||
                brackets.ValueKind != JsonValueKind.Array) return null;

            // For example, brackets with initialLeverage 20, 10 and 5 give 20. An empty brackets
            // array leaves max at 0, which is reported as null.
            var max = 0;
            foreach (var bracket in brackets.EnumerateArray())
            {
                var leverage = (int)AsterJson.ReadInt64(bracket, "initialLeverage");
                if (leverage > max) max = leverage;
            }

            return max > 0 ? max : null;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the general catch below does not turn cancellation into a null
            // result.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Tag + " Не удалось прочитать leverageBrackets {Symbol}", symbol);
            return null;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Плечо берётся из позиции пары; <c>null</c>, если позиции нет или плечо не задано.
    /// </remarks>
    public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var creds = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        // Same guard as GetMaxLeverage: bad credentials or an empty symbol return null without
        // calling the position service.
        if (creds == null || !creds.IsValid || string.IsNullOrEmpty(symbol)) return null;

        try
        {
            var position = await _positions.GetPosition(symbol, creds, cancellationToken)
                .ConfigureAwait(false);

            // Both a missing position and a position with Leverage 0 give null. A position with
            // Leverage 10 gives 10.
            return position is { Leverage: > 0 } ? position.Leverage : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Tag + " Не удалось прочитать текущее плечо {Symbol}", symbol);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<LeverageChangeResult> ChangeLeverage(string symbol, int leverage,
        CancellationToken cancellationToken = default)
    {
        // Input is validated before credentials are read, so bad arguments never touch storage. A
        // leverage of 0 fails with the LeverageMin key carrying 0.
        if (string.IsNullOrEmpty(symbol))
            return LeverageChangeResult.Failed("Trading.Error.SymbolMissing");

        if (leverage <= 0)
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageMin", leverage));

        var creds = await _credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        if (creds == null || !creds.IsValid)
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            var parameters = new Dictionary<string, string>
            {
                ["symbol"] = symbol,
                ["leverage"] = leverage.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            using var doc = await _http.PostAsync(LeveragePath, parameters, creds, cancellationToken)
                .ConfigureAwait(false);

            // Принятое плечо биржа возвращает в ответе; при его отсутствии оставляем запрошенное.
            var applied = (int)AsterJson.ReadInt64(doc.RootElement, "leverage");
            var maxNotional = AsterJson.ReadDecimal(doc.RootElement, "maxNotionalValue");
            _logger.LogInformation(Tag + " {Symbol}: плечо {Leverage} применено (maxNotional={Max})",
                symbol, applied, maxNotional);

            // For example, a request for 25 with a response leverage of 20 reports 20. A
            // non-positive read falls back to the requested 25.
            return LeverageChangeResult.Succeeded(applied > 0 ? applied : leverage, maxNotional);
        }
        catch (AsterApiException ex)
        {
            _logger.LogWarning(Tag + " Биржа отклонила смену плеча {Symbol}: {Code} {Message}",
                symbol, ex.Code, ex.Message);
            return LeverageChangeResult.Failed(
                AsterTradingErrors.ToMessage(ex, "Trading.Error.LeverageError", ExchangeLabel));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка смены плеча {Symbol}", symbol);
            // Non-exchange failures pass the raw exception message as the key parameter.
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageError", ex.Message));
        }
    }
}
