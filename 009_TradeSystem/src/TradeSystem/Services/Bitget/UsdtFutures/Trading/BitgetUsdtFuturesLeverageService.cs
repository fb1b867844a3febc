/*
 * Reads and changes leverage for Bitget USDT perpetuals through ILeverageService, using
 * credentials stored under the "bitget" id. Current leverage comes from the shared settings cache,
 * which calls the account endpoint only when the symbol is missing. After a successful
 * set-leverage POST, the cache entry is patched so later reads return the new value without
 * another request. Failures are logged and returned as null or a failed result rather than thrown.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading;

/// <summary>
/// Bitget USDT 永续（全仓）杠杆服务：获取/修改杠杆倍数。
/// </summary>
public sealed class BitgetUsdtFuturesLeverageService : BitgetAuthenticatedHttpService, ILeverageService
{
    /// <summary>
    /// Returned for every symbol; it is not queried from the exchange.
    /// </summary>
    const int MaxLeverage = 125;

    private readonly ICredentialStorage _credentialStorage;
    private readonly BitgetUsdtFuturesAccountSettingsCache _settingsCache;

    public string ExchangeId => "bitget";
    public MarketType MarketType => MarketType.Futures;
    protected override string MarketTypeLabel => "永续";

    public BitgetUsdtFuturesLeverageService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        BitgetUsdtFuturesAccountSettingsCache settingsCache,
        ILogger<BitgetUsdtFuturesLeverageService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _settingsCache = settingsCache;
    }

    /// <summary>
    /// Completes synchronously and ignores both the symbol and the token.
    /// </summary>
    public Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<int?>(MaxLeverage);
    }

    /// <summary>
    /// 获取指定交易对当前杠杆。优先读取 Exchanger 维护的设置缓存，避免外部控件轮询导致 Bitget 签名接口频控。
    /// </summary>
    public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var credentials = await _credentialStorage.Get(ExchangeId);
        // The property pattern also matches null, so missing and invalid credentials both return
        // null here.
        if (credentials is not { IsValid: true })
        {
            Logger.LogWarning("查询杠杆失败：凭证未配置或无效");
            return null;
        }

        try
        {
            // Any exception from loading, including a failed signed request, is logged and
            // returned as null, the same result as missing credentials.
            var settings = await _settingsCache.GetOrLoadAsync(symbol, credentials, cancellationToken);
            return settings.Leverage;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "获取杠杆失败: Symbol={Symbol}", symbol);
            return null;
        }
    }

    /// <summary>
    /// 修改全仓杠杆倍数。
    /// Bitget 设置杠杆接口：POST /api/v2/mix/account/set-leverage
    /// </summary>
    public async Task<LeverageChangeResult> ChangeLeverage(
        string symbol,
        int leverage,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("修改全仓杠杆: Symbol={Symbol}, Leverage={Leverage}", symbol, leverage);

        // Zero and negative values fail before credentials are read or any request is made.
        if (leverage <= 0)
        {
            return LeverageChangeResult.Failed("杠杆值必须为正整数");
        }

        var credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials is not { IsValid: true })
        {
            return LeverageChangeResult.Failed("交易所凭证未配置或无效");
        }

        try
        {
            // The body sets only symbol and leverage, with the number formatted in invariant
            // culture so it is plain digits whatever the thread culture.
            var body = new BitgetUsdtFuturesSetLeverageRequest
            {
                Symbol = symbol,
                Leverage = leverage.ToString(CultureInfo.InvariantCulture)
            };

            // The response content is discarded; reaching the next line means the call did not
            // throw.
            await PostSigned<BitgetUsdtFuturesSetLeverageRequest, BitgetUsdtFuturesSetLeverageResponse>(
                "/api/v2/mix/account/set-leverage", body, credentials, cancellationToken);

            // Runs only after the POST returns; if the symbol was never cached, this does nothing
            // and the next read loads from the exchange.
            _settingsCache.UpdateLeverage(symbol, leverage);
            Logger.LogInformation("杠杆修改成功: Symbol={Symbol}, Leverage={Leverage}", symbol, leverage);
            return LeverageChangeResult.Succeeded(leverage, 0);
        }
        catch (BitgetApiException ex)
        {
            // BitgetApiException is caught first so the exchange's own message becomes the failure
            // text; other exceptions use their generic message below.
            Logger.LogWarning("杠杆修改失败: {ErrorCode} - {ErrorMessage}", ex.ErrorCode, ex.ApiMessage);
            return LeverageChangeResult.Failed(ex.ApiMessage);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "修改杠杆异常");
            return LeverageChangeResult.Failed(ex.Message);
        }
    }

}
