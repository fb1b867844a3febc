/*
 * Reads and sets futures leverage for one symbol over HTTP. The maximum comes from an unsigned
 * instruments query through the private GetJson helper. The current value and changes go through
 * signed calls from the base class, with credentials fetched from storage on each call. The two
 * readers return null instead of throwing on blank input, missing credentials, a non-zero retCode,
 * an empty list, an unparsable number or any exception. ChangeLeverage reports these same cases
 * through LeverageChangeResult.Failed.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Text;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bybit.Common;
using TradeSystem.Services.Bybit.Common.Dto;

namespace TradeSystem.Services.Bybit.Linear.Trading;

public sealed class BybitLinearLeverageService : BaseBybitSignedHttpService, ILeverageService
{
    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel => StringTable.GetString174();

    public string ExchangeId => StringTable.GetString0();

    public MarketType MarketType => MarketType.Futures;

    public BybitLinearLeverageService(HttpClient httpClient, ICredentialStorage credentialStorage, ILogger<BybitLinearLeverageService> logger, IServerTimeSynchronizer timeSynchronizer) : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    public async Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }
        try
        {
            // The query is a fixed prefix followed by the raw symbol, and only the first listed
            // instrument's leverage filter is read.
            string path = string.Concat(StringTable.CachedString402(), symbol);
            PagedInstrumentsResponse response = await GetJson<PagedInstrumentsResponse>(StringTable.CachedString406(), path, cancellationToken);
            if (response.RetCode == 0 && response.Result?.List != null && response.Result.List.Count != 0)
            {
                string? maxLeverageStr = response.Result.List[0].LeverageFilter?.MaxLeverage;
                if (maxLeverageStr != null && decimal.TryParse(maxLeverageStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var maxLeverage))
                {
                    // The cast drops the fraction, so 12.5 becomes 12. A value beyond int range
                    // throws OverflowException, which the catch below turns into null.
                    int maxLev = (int)maxLeverage;
                    base.Logger.LogInformation(StringTable.CachedString407(), symbol, maxLev);
                    return maxLev;
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            base.Logger.LogWarning(ex, StringTable.CachedString408(), symbol);
            return null;
        }
    }

    public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }
        // Credentials are looked up on every call, so a change in storage takes effect without
        // rebuilding the service. Without valid credentials no request is attempted.
        ExchangeCredentials credentials = await _credentialStorage.Get(StringTable.GetString0());
        if (credentials == null || !credentials.IsValid)
        {
            return null;
        }
        try
        {
            string path = string.Concat(StringTable.CachedString402(), symbol);
            BybitPositionResponse result = await GetSigned<BybitPositionResponse>(StringTable.CachedString403(), path, credentials, cancellationToken);
            if (result.RetCode != 0 || result.Result?.List == null || result.Result.List.Count == 0)
            {
                return null;
            }
            // The response can list several positions, so the first one whose symbol matches,
            // ignoring case, is taken. If none matches, position is null and the method returns
            // null.
            BybitPositionItemDto position = result.Result.List.FirstOrDefault((BybitPositionItemDto p) => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
            if (position?.Leverage != null && decimal.TryParse(position.Leverage, NumberStyles.Any, CultureInfo.InvariantCulture, out var leverage))
            {
                // Truncates like GetMaxLeverage, so a leverage of 7.9 becomes 7.
                int leverageInt = (int)leverage;
                base.Logger.LogInformation(StringTable.CachedString404(), symbol, leverageInt);
                return leverageInt;
            }
            return null;
        }
        catch (Exception ex)
        {
            base.Logger.LogWarning(ex, StringTable.CachedString405(), symbol);
            return null;
        }
    }

    public async Task<LeverageChangeResult> ChangeLeverage(string symbol, int leverage, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return LeverageChangeResult.Failed(StringTable.CachedString388());
        }
        // Zero and negative values are rejected before any network call. The failure text ends
        // with the offending number, for example -2.
        if (leverage < 1)
        {
            return LeverageChangeResult.Failed(StringTable.CachedString389() + leverage);
        }
        ExchangeCredentials credentials = await _credentialStorage.Get(StringTable.GetString0());
        if (credentials == null || !credentials.IsValid)
        {
            return LeverageChangeResult.Failed(StringTable.CachedString390());
        }
        try
        {
            // Invariant culture keeps the digits free of locale formatting. Both sides receive the
            // same string, so buy and sell leverage are always set together.
            string leverageStr = leverage.ToString(CultureInfo.InvariantCulture);
            SetLeverageRequest request = new SetLeverageRequest
            {
                Category = StringTable.GetString102(),
                Symbol = symbol,
                BuyLeverage = leverageStr,
                SellLeverage = leverageStr
            };
            BybitApiResponse response = await PostSigned<SetLeverageRequest, BybitApiResponse>(StringTable.CachedString391(), request, credentials, cancellationToken);
            if (response.RetCode == 0)
            {
                base.Logger.LogInformation(StringTable.CachedString392(), symbol, leverage);
                // The result reports the requested leverage rather than a value read back from the
                // exchange, and it passes zero as the second value.
                return LeverageChangeResult.Succeeded(leverage, decimal.Zero);
            }
            // retCode 110043 is treated exactly like success and differs only in its log message.
            if (response.RetCode == 110043)
            {
                base.Logger.LogInformation(StringTable.CachedString393(), symbol, leverage);
                return LeverageChangeResult.Succeeded(leverage, decimal.Zero);
            }
            base.Logger.LogWarning(StringTable.CachedString394(), symbol, response.RetCode, response.RetMsg);
            // Any other code becomes a failure whose message embeds both retMsg and retCode
            // between fixed table strings.
            return LeverageChangeResult.Failed($"{StringTable.CachedString395()}{response.RetMsg}{StringTable.CachedString396()}{response.RetCode}{StringTable.CachedString397()}");
        }
        catch (Exception ex)
        {
            // Unlike the readers, this method logs exceptions at error level and passes the
            // exception message on to the caller.
            base.Logger.LogError(ex, StringTable.CachedString398(), symbol);
            return LeverageChangeResult.Failed(StringTable.CachedString399() + ex.Message);
        }
    }

    private async Task<T> GetJson<T>(string endpoint, string queryString, CancellationToken cancellationToken)
    {
        // A null or empty query leaves the endpoint unchanged. Otherwise a separator string joins
        // the endpoint and the query.
        string url = string.IsNullOrEmpty(queryString) ? endpoint : endpoint + StringTable.GetString304() + queryString;
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
        using HttpResponseMessage response = await base.HttpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so that the error log and the exception can
        // include it.
        string content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            base.Logger.LogError(StringTable.CachedString400(), response.StatusCode, content);
            throw new HttpRequestException($"{StringTable.CachedString401()}{response.StatusCode}{StringTable.GetString313()}{content}");
        }
        // Default serializer options are used, so properties match only through JsonPropertyName
        // attributes or exact names. A null result raises InvalidOperationException naming the
        // endpoint, which GetMaxLeverage catches and turns into null.
        T result = JsonSerializer.Deserialize<T>(content);
        if (result == null)
        {
            throw new InvalidOperationException(StringTable.GetString315() + endpoint);
        }
        return result;
    }
}
