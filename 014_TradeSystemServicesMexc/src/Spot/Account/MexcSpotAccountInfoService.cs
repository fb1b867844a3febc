using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Spot.Account.Dto;
using TradeSystem.Services.Mexc.Spot.Account;
using TradeSystem.Services.Mexc.Spot.Account.Mapping;
using TradeSystem.Services.Mexc.Spot.MarketData;

namespace TradeSystem.Services.Mexc.Spot.Account;

/// <summary>
/// Service for retrieving MEXC Spot account information with balances.
/// Implements service-level error handling (catch and log inside every public method).
/// </summary>
public sealed class MexcSpotAccountInfoService : BaseMexcSpotSignedHttpService, IAccountInfoService
{
    protected override string MarketTypeLabel => "spot";
    public MexcSpotAccountInfoService(
        HttpClient httpClient,
        ILogger<MexcSpotAccountInfoService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer) { }

    /// <summary>
    /// Get account information including balances from MEXC Spot API.
    /// </summary>
    /// <param name="credentials">User API credentials</param>
    /// <param name="omitZeroBalances">Whether to omit zero balances</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Account information</returns>
    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("Getting MEXC Spot account info");

        try
        {
            // The account endpoint takes no query parameters, so the signed query string is empty
            // apart from what the base adds.
            var dto = await GetSigned<MexcSpotAccountInfoDto>("/api/v3/account", string.Empty, credentials, cancellationToken)
                .ConfigureAwait(false);

            var info = MexcSpotAccountInfoMapper.ToDomain(dto, omitZeroBalances);

            Logger.LogInformation("MEXC Spot account info retrieved: canTrade={CanTrade}, balances={BalanceCount}",
                info.CanTrade, info.Balances.Count);

            return info;
        }
        catch (HttpRequestException ex)
        {
            Logger.LogError(ex, "HTTP error getting MEXC Spot account info");
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unexpected error getting MEXC Spot account info");
            throw;
        }
    }

    /// <summary>
    /// Validate API credentials by making a simple account request.
    /// </summary>
    /// <param name="credentials">User API credentials</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if credentials are valid</returns>
    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        Logger.LogDebug("Validating MEXC Spot API credentials");

        try
        {
            // Zero balances are kept because only the success of the request matters, not the
            // filtered result.
            await GetAccountInfo(credentials, false, cancellationToken).ConfigureAwait(false);
            Logger.LogInformation("MEXC Spot API credentials are valid");
            return true;
        }
        catch (HttpRequestException ex)
        {
            Logger.LogWarning("MEXC Spot API credentials are invalid: {Message}", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error validating MEXC Spot API credentials");
            return false;
        }
    }
}
