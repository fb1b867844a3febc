using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Constants;
using TradeSystem.Services.Mexc.Futures.Account.Mapping;
using TradeSystem.Services.Mexc.Futures.Account.Dto;
using TradeSystem.Services.Mexc.Common;

namespace TradeSystem.Services.Mexc.Futures.Account;

/// <summary>
/// Account info service for MEXC futures (USDT-m).
/// </summary>
public sealed class MexcFuturesAccountInfoService : BaseMexcFuturesSignedHttpService, IAccountInfoService
{
    /// <summary>
    /// Market type label for logging and errors.
    /// </summary>
    protected override string MarketTypeLabel => ExchangeNames.MexcMarketTypeFutures;

    /// <summary>
    /// Initializes a new instance of the <see cref="MexcFuturesAccountInfoService"/> class.
    /// </summary>
    /// <param name="httpClient">The HTTP client instance (typically injected from DI).</param>
    /// <param name="logger">The logger instance for logging operations.</param>
    /// <param name="timeSynchronizer">Server time synchronizer for signed requests.</param>
    public MexcFuturesAccountInfoService(HttpClient httpClient, ILogger<MexcFuturesAccountInfoService> logger, IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
    }

    /// <summary>
    /// Gets account information including balances (futures/margin).
    /// </summary>
    /// <param name="credentials">Exchange credentials (API key and secret); must contain ApiKey and SecretKey.</param>
    /// <param name="omitZeroBalances">Whether to omit entries with zero equity and zero available balance. Defaults to true.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Account information with balances (IAccountInfo).</returns>
    /// <exception cref="HttpRequestException">Thrown when the request fails (invalid API key, signature error, network error, etc.).</exception>
    /// <exception cref="InvalidOperationException">Thrown when response is null or invalid.</exception>
    public async Task<IAccountInfo> GetAccountInfo(ExchangeCredentials credentials, bool omitZeroBalances = true, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("GetAccountInfo: Fetching account info from MEXC futures");
        try
        {
            // An empty string means the request carries no query parameters, so the signature
            // covers only the key and timestamp.
            List<MexcFuturesAssetDto> list = await GetSigned<List<MexcFuturesAssetDto>>(
                ApiEndpoints.MexcPrivateFuturesAccountAssets, string.Empty, credentials, cancellationToken)
                .ConfigureAwait(false);
            // If every entry is zero and omitZeroBalances is true, the result has an empty balance
            // list and all totals at zero rather than failing.
            var accountInfo = MexcFuturesAccountInfoMapper.ToDomain(list, omitZeroBalances);
            Logger.LogInformation("GetAccountInfo: Successfully retrieved account info with {BalanceCount} balances", accountInfo.Balances.Count);
            return accountInfo;
        }
        catch (Exception ex) when (ex is not HttpRequestException)
        {
            Logger.LogError(ex, "GetAccountInfo: Unexpected error");
            throw;
        }
    }

    /// <summary>
    /// Validates that the provided API key and secret key are valid by attempting to fetch account information.
    /// </summary>
    /// <param name="credentials">MEXC exchange credentials (API key and secret key).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if credentials are valid, false otherwise.</returns>
    public async Task<bool> ValidateCredentials(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("ValidateCredentials: Validating MEXC futures API credentials");
        try
        {
            // Balances are discarded; only whether the signed request succeeds matters here.
            await GetAccountInfo(credentials, omitZeroBalances: true, cancellationToken).ConfigureAwait(false);
            Logger.LogInformation("ValidateCredentials: Credentials are valid");
            return true;
        }
        catch (HttpRequestException ex)
        {
            Logger.LogWarning("ValidateCredentials: Credentials are invalid. Error: {Message}", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ValidateCredentials: Unexpected error during validation");
            return false;
        }
    }
}
