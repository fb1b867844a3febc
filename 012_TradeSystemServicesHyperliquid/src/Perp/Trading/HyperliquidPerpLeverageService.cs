/*
 * Handles leverage reads and changes for Hyperliquid perpetual futures. Every method first
 * resolves the symbol through the info client's catalog. The maximum comes from the catalog entry
 * alone. The current value and the cross/isolated mode need stored credentials and a per-wallet
 * active-asset-data request. A change builds an update-leverage action keyed by the market's asset
 * id and sends it with the credentials through the exchange client. API and other exceptions
 * become failed results, while cancellation propagates to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Hyperliquid.Common;
using TradeSystem.Services.Hyperliquid.Common.Private;
using TradeSystem.Services.Hyperliquid.Common.Trading;
using Symbol = TradeSystem.Core.Common.Symbol;

namespace TradeSystem.Services.Hyperliquid.Perp.Trading;

/// <summary>
/// Плечо perp. Info demand-driven: лимиты плеча (maxLeverage каталога) и текущее плечо
/// (activeAssetData) берутся по HTTP, без предварительной загрузки;
/// смена — signed action updateLeverage {asset, isCross, leverage}.
/// </summary>
public sealed class HyperliquidPerpLeverageService(
    HyperliquidExchangeClient exchange,
    HyperliquidUserInfoClient info,
    ICredentialStorage credentialStorage,
    ILogger<HyperliquidPerpLeverageService> logger) : ILeverageService
{
    private const string Tag = "[Service] [Hyperliquid] [Perp] [Leverage]";
    private const string ExchangeLabel = "Hyperliquid";

    public string ExchangeId => ExchangeLabel;
    public MarketType MarketType => MarketType.Futures;

    /// <inheritdoc />
    public async Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        var market = await info.Catalog.ResolveAsync(new Symbol(symbol), MarketType.Futures, cancellationToken)
            .ConfigureAwait(false);
        // A lifted comparison: a null market gives null > 0, which is false. A catalog value of 0
        // or below also yields null, so callers never see a non-positive limit.
        return market?.MaxLeverage > 0 ? market.MaxLeverage : null;
    }

    /// <inheritdoc />
    public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        // Credentials are loaded before the catalog lookup. A missing value on either side gives
        // null, not an error.
        var creds = await CredentialsAsync().ConfigureAwait(false);
        var market = await info.Catalog.ResolveAsync(new Symbol(symbol), MarketType.Futures, cancellationToken)
            .ConfigureAwait(false);
        if (creds == null || market == null)
            return null;

        var assetData = await info.ActiveAssetDataAsync(creds.WalletAddress, market.Coin, cancellationToken)
            .ConfigureAwait(false);
        // The property pattern rejects both a null reply and a non-positive leverage. For example,
        // a reported 0 returns null.
        return assetData?.Leverage is > 0 ? assetData.Leverage : null;
    }

    /// <inheritdoc />
    public async Task<LeverageChangeResult> ChangeLeverage(string symbol, int leverage,
        CancellationToken cancellationToken = default)
    {
        // Missing credentials are checked outside the try. This failure is returned without being
        // logged.
        var creds = await CredentialsAsync().ConfigureAwait(false);
        if (creds == null)
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));

        try
        {
            var market = await info.Catalog.ResolveAsync(new Symbol(symbol), MarketType.Futures, cancellationToken)
                .ConfigureAwait(false);
            if (market == null)
                return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.UnknownSymbol", symbol));

            // режим плеча (cross/isolated) — из текущих данных инструмента аккаунта
            var assetData = await info.ActiveAssetDataAsync(creds.WalletAddress, market.Coin, cancellationToken)
                .ConfigureAwait(false);
            // With no asset data the request asks for cross mode. Otherwise the mode the account
            // already reports is kept, so only the multiplier changes.
            var isCross = assetData?.IsCross ?? true;

            var action = HyperliquidOrderActions.UpdateLeverage(market.AssetId, isCross, leverage);
            logger.LogInformation("{Tag} updateLeverage → {Action}", Tag, HyperliquidMsgPack.ToJson(action));

            // The response is disposed without its body being read. Returning without an exception
            // is treated as acceptance, and rejections arrive as HyperliquidApiException below.
            using var response = await exchange.SendAsync(action, creds, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("{Tag} {Symbol}: плечо {Leverage}x ({Mode}) принято",
                Tag, symbol, leverage, isCross ? "cross" : "isolated");

            // The leverage reported back is the requested one, not a value read back from the
            // exchange.
            return LeverageChangeResult.Succeeded(leverage, 0m);
        }
        catch (HyperliquidApiException ex)
        {
            logger.LogWarning("{Tag} Смена плеча отклонена: [{Kind}] {Message}", Tag, ex.Kind, ex.Message);
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageError", ex.Message));
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not turn a cancellation into a failed
            // result.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Tag} Ошибка смены плеча", Tag);
            return LeverageChangeResult.Failed(TradingError.Key("Trading.Error.LeverageError", ex.Message));
        }
    }

    private async Task<HyperliquidCredentials?> CredentialsAsync()
    {
        var credentials = await credentialStorage.Get(ExchangeLabel).ConfigureAwait(false);
        // Only Hyperliquid-typed credentials with IsValid set are used. Any other stored type or
        // an invalid entry counts as missing.
        return credentials is HyperliquidCredentials { IsValid: true } hl ? hl : null;
    }
}
