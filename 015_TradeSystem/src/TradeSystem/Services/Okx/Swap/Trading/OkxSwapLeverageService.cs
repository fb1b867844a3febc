/*
 * Reads and changes leverage for OKX perpetual swap instruments. The maximum comes from an
 * unsigned public GET, while the current value and changes use the signed GET and POST helpers of
 * the base class. Both signed paths first resolve a margin mode from the account configuration,
 * which is fetched once and then cached in a field they share. Request failures are logged and
 * returned as null or a failed result rather than rethrown.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using AlgoOrderModels;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Okx.Common;
using TradeSystem.Services.Okx.Common.Messages;

namespace TradeSystem.Services.Okx.Swap.Trading;

/// <summary>
/// OKX SWAP 杠杆服务实现
///
/// - GetMaxLeverage / GetCurrentLeverage / ChangeLeverage
///
/// 调用路径：
/// - 查询最大杠杆：公共端点（无需签名）
/// - 查询当前杠杆：私有端点（签名请求）
/// - 修改杠杆：私有端点（签名请求）
/// </summary>
public sealed class OkxSwapLeverageService : OkxAuthenticatedHttpService, ILeverageService
{
    private const string ExchangeIdValue = "OKX";

    public string ExchangeId => ExchangeIdValue;
    public MarketType MarketType => MarketType.Swap;
    protected override string MarketTypeLabel => MarketType.Swap.ToString();

    private readonly ICredentialStorage credentialStorage;
    /// <summary>
    /// Stays null until the first lookup finishes, and is never cleared afterwards, so every later
    /// call on this instance reuses the same margin mode.
    /// </summary>
    private string? cachedMgnMode;
    /// <summary>
    /// A single slot, so when several first callers arrive together, only one of them sends the
    /// account configuration request.
    /// </summary>
    private readonly SemaphoreSlim accountLevelGate = new(1, 1);

    public OkxSwapLeverageService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<OkxSwapLeverageService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        this.credentialStorage = credentialStorage;
    }

    /// <summary>
    /// 查询最大可用杠杆倍数
    ///
    /// 使用 OKX 公共 API 查询，无需签名
    /// </summary>
    public async Task<int?> GetMaxLeverage(
        string symbol,
        CancellationToken cancellationToken = default)
    {
        // A blank symbol returns null at once, without any HTTP request.
        if (string.IsNullOrWhiteSpace(symbol))
            return null;

        try
        {
            var uri = $"{Okx.Common.OkxEndpoints.GetLeverageInfo}?instId={symbol}";
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            using var response = await HttpClient.SendAsync(request, cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
                return null;

            // 公共 API 返回的杠杆信息
            var leverageResponse = System.Text.Json.JsonSerializer.Deserialize<InstrumentsResponse>(json);
            // Returns null when deserialization gives null, OKX reports a non-success code, or
            // there are no data rows.
            if (leverageResponse?.Code != OkxCode.Success
                || leverageResponse.Data is null
                || leverageResponse.Data.Count == 0)
            {
                return null;
            }

            // 取第一条数据的杠杆值作为最大杠杆
            var leverData = leverageResponse.Data[0].Lever;
            // NumberStyles.Any with the invariant culture accepts values like "75" or "75.0",
            // whatever the machine's locale.
            if (leverData is not null
                && decimal.TryParse(leverData, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var maxLev))
            {
                // The cast truncates toward zero, so "12.5" becomes 12.
                var result = (int)maxLev;
                Logger.LogInformation(
                    "OKX 合约 {Symbol} 最大杠杆：{Max}",
                    symbol, result);
                return result;
            }

            return null;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged as a warning and turned into null.
            Logger.LogWarning(ex, "OKX 查询合约 {Symbol} 最大杠杆失败", symbol);
            return null;
        }
    }

    /// <summary>
    /// 查询指定合约当前杠杆倍数
    /// </summary>
    /// <param name="symbol">合约名称（如 BTC-USDT-SWAP）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>当前杠杆倍数，查询失败返回 null</returns>
    public async Task<int?> GetCurrentLeverage(
        string symbol,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return null;

        // Credentials are read on each call, and missing or invalid ones give null before anything
        // is sent to OKX.
        var credentials = await credentialStorage.Get(ExchangeIdValue);
        if (credentials is null || !credentials.IsValid)
            return null;

        try
        {
            // The margin mode must be known first, because the leverage query sends it as its
            // mgnMode parameter.
            var mgnMode = await GetAccountLevelMgnMode(credentials, cancellationToken);
            var leverage = await QueryLeverage(symbol, mgnMode, credentials, cancellationToken);

            // A null result is returned without logging, so a failed lookup inside QueryLeverage
            // leaves no log entry here.
            if (leverage.HasValue)
            {
                Logger.LogInformation("OKX 合约 {Symbol} 当前杠杆：{Leverage}x ({MgnMode})",
                    symbol, leverage.Value, mgnMode);
            }

            return leverage;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "OKX 查询合约 {Symbol} 当前杠杆失败", symbol);
            return null;
        }
    }

    /// <summary>
    /// 修改指定合约杠杆倍数
    /// </summary>
    /// <param name="symbol">合约名称</param>
    /// <param name="leverage">目标杠杆倍数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>修改结果，成功时包含实际生效的杠杆倍数</returns>
    public async Task<LeverageChangeResult> ChangeLeverage(
        string symbol,
        int leverage,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return LeverageChangeResult.Failed(OkxLeverageErrors.SymbolCannotBeEmpty);

        // Zero or negative values are rejected, with the value appended to the error text; for
        // example, -2 yields the message followed by -2.
        if (leverage < 1)
            return LeverageChangeResult.Failed($"{OkxLeverageErrors.LeverageMustBeAtLeastOne}{leverage}");

        var credentials = await credentialStorage.Get(ExchangeIdValue);
        if (credentials is null || !credentials.IsValid)
            return LeverageChangeResult.Failed(OkxLeverageErrors.CredentialsNotConfigured);

        try
        {
            var mgnMode = await GetAccountLevelMgnMode(credentials, cancellationToken);
            // Invariant formatting keeps the lever field as plain digits, for example 10 becomes
            // "10".
            var leverValue = leverage.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var request = new LeverageRequest
            {
                InstId = symbol,
                Lever = leverValue,
                MgnMode = mgnMode,
                PosSide = OkxPositionSide.Net
            };

            var result = await PostSigned<LeverageRequest, ApiStatus>(
                OkxEndpoints.SetSwapLeverage, request, credentials, cancellationToken);

            if (result.Code == OkxCode.Success)
            {
                Logger.LogInformation("OKX 合约 {Symbol} 杠杆已修改为 {Leverage}x ({MgnMode})",
                    symbol, leverage, mgnMode);
                // The result reports the requested leverage, not a value read back from OKX, and
                // passes decimal.Zero as its second argument.
                return LeverageChangeResult.Succeeded(leverage, decimal.Zero);
            }

            Logger.LogWarning("OKX 合约 {Symbol} 杠杆修改失败: ({Code}) {Msg}",
                symbol, result.Code, result.Msg);
            // The failure text joins the fixed prefix, OKX's msg, the middle part, the code and
            // the suffix into one message.
            return LeverageChangeResult.Failed($"{OkxLeverageErrors.LeverageChangeFailedPrefix}{result.Msg}{OkxLeverageErrors.LeverageChangeFailedMiddle}{result.Code}{OkxLeverageErrors.LeverageChangeFailedSuffix}");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "OKX 修改合约 {Symbol} 杠杆失败", symbol);
            // Unlike the query methods, an exception here is logged as an error, and its message
            // is passed back to the caller.
            return LeverageChangeResult.Failed($"{OkxLeverageErrors.LeverageChangeRequestFailedPrefix}{ex.Message}");
        }
    }

    /// <summary>
    /// 查询指定合约在给定模式下的当前杠杆倍数，失败返回 null
    /// </summary>
    private async Task<int?> QueryLeverage(
        string instrumentSymbol,
        string positionSide,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // The margin mode from GetAccountLevelMgnMode arrives in the parameter named
            // positionSide and is sent as mgnMode.
            var query = $"instId={instrumentSymbol}&mgnMode={positionSide}";
            var result = await GetSigned<ApiListResponse>(
                OkxEndpoints.GetSwapLeverageInfo, query, credentials, cancellationToken);

            if (result.Code != OkxCode.Success
                || result.Data is null
                || result.Data.Count == 0)
            {
                return null;
            }

            // 返回当前杠杆（lever）
            var leverData = result.Data[0].Lever;
            if (leverData is not null
                && decimal.TryParse(leverData, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var lever))
            {
                // The cast truncates toward zero, just as in GetMaxLeverage.
                return (int)lever;
            }

            return null;
        }
        catch
        {
            // The bare catch turns every exception, cancellation included, into null, so
            // GetCurrentLeverage's own catch only handles failures from the margin-mode lookup.
            return null;
        }
    }

    /// <summary>
    /// 根据账户模式判断 MgnMode（结果缓存）
    ///
    /// 规则：
    /// - 简单交易：isolated（逐仓）
    /// - 其他账户模式或查询失败：cross（全仓）
    /// </summary>
    private async Task<string> GetAccountLevelMgnMode(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Fast path without the semaphore once a value has been cached.
        if (cachedMgnMode is not null)
            return cachedMgnMode;

        await accountLevelGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after waiting, because another caller may have filled the cache while
            // this one was blocked.
            if (cachedMgnMode is not null)
                return cachedMgnMode;

            var result = await GetSigned<AccountConfigResponse>(
                OkxEndpoints.AccountConfig, string.Empty, credentials, cancellationToken);

            // Cross is the default, used when OKX returns a non-success code or no rows.
            var mgnMode = OkxStrings.TradeModeCross;
            if (result.Code == OkxCode.Success
                && result.Data is { Count: > 0 })
            {
                // A missing account level is treated as single-currency, which maps to cross.
                var accountLevel = result.Data[0].AcctLv ?? OkxStrings.AcctLvSingleCurrency;

                // Only the simple-trade level maps to isolated, and every other value maps to
                // cross.
                mgnMode = accountLevel switch
                {
                    OkxStrings.AcctLvSimpleTrade => OkxStrings.TradeModeIsolated,
                    OkxStrings.AcctLvSingleCurrency => OkxStrings.TradeModeCross,
                    OkxStrings.AcctLvMultiCurrency => OkxStrings.TradeModeCross,
                    _ => OkxStrings.TradeModeCross
                };

                Logger.LogInformation("OKX 账户模式: {Lv}, MgnMode: {Mode}",
                    accountLevel, mgnMode);
            }

            // Even a defaulted cross is cached after a non-success reply, whereas an exception
            // from GetSigned skips this line, so the next call tries again.
            cachedMgnMode = mgnMode;
            return mgnMode;
        }
        finally
        {
            // Release runs in finally so that a failed request cannot leave the gate held. A
            // cancelled WaitAsync throws before the try, so it never reaches this Release.
            accountLevelGate.Release();
        }
    }
}
