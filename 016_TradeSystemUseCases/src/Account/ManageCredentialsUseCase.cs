/*
 * Checks an exchange's credentials against its spot and futures account services, records which
 * market types accepted them, and can save them through the credential storage. ValidateAndSave
 * and ValidateOnly follow the same flow: a local format check, a spot probe, a futures probe, then
 * a decision. Acceptance by either market counts as success; otherwise the first exchange API
 * error is turned into a result code. Only ValidateAndSave writes to storage, but both call
 * SetValidMarketTypes on the credentials object that was passed in. The remaining methods pass
 * lookups, deletion and listing through to the storage or the service factory.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;

namespace TradeSystem.UseCases.Account;

/// <summary>
/// Use case for managing exchange credentials.
/// </summary>
public sealed class ManageCredentialsUseCase
{
    /// <summary>
    /// Supplies an account service for each exchange and market type; a null return means that
    /// market is not probed at all.
    /// </summary>
    private readonly IAccountInfoServiceFactory _serviceFactory;
    /// <summary>
    /// Backs saving, lookup, existence checks, deletion and listing of stored credentials.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<ManageCredentialsUseCase> _logger;

    public ManageCredentialsUseCase(
        IAccountInfoServiceFactory serviceFactory,
        ICredentialStorage credentialStorage,
        ILogger<ManageCredentialsUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    /// <summary>
    /// Validates and saves credentials for an exchange.
    /// </summary>
    /// <param name="credentials">The credentials to validate and save.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Validation result indicating success or failure reason.</returns>
    public async Task<CredentialValidationResult> ValidateAndSave(
        ExchangeCredentials credentials,
        MarketType marketType = MarketType.Spot,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Validating credentials for {ExchangeId}", 
            credentials.ExchangeId);

        // 基本的な形式検証
        if (!credentials.IsValid)
        {
            // A local format failure returns before any service is looked up or called, so nothing
            // is sent to the exchange.
            _logger.LogWarning("Credentials failed basic validation for {ExchangeId}", credentials.ExchangeId);
            return CredentialValidationResult.InvalidCredentials;
        }

        // The outer try catches whatever the per-market blocks let through. That includes failures
        // from the factory lookups, from SetValidMarketTypes and from Save.
        try
        {
            // 現物と先物の両方をテストして確認済みの市場種別を特定
            bool spotValid = false;
            bool futuresValid = false;
            // Holds the first exchange API error seen: the spot one if spot threw, otherwise the
            // futures one. It is used only when neither market validated.
            ExchangeApiException? lastApiException = null;
            
            // 現物API認証テスト
            var spotService = _serviceFactory.GetService(credentials.ExchangeId, MarketType.Spot);
            // When the factory has no spot service for this exchange, spotValid stays false and
            // only the futures result can decide.
            if (spotService != null)
            {
                try
                {
                    // A false return and a thrown exception both leave spotValid false; they
                    // differ only in whether an error code is kept for the final mapping.
                    spotValid = await spotService.ValidateCredentials(credentials, cancellationToken);
                    if (spotValid)
                    {
                        _logger.LogInformation("{ExchangeId} Spot API credentials validated", credentials.ExchangeId);
                    }
                    else
                    {
                        _logger.LogWarning("{ExchangeId} Spot API credentials returned invalid", credentials.ExchangeId);
                    }
                }
                catch (ExchangeApiException apiEx)
                {
                    lastApiException = apiEx;
                    _logger.LogWarning("{ExchangeId} Spot API credentials validation failed: {ErrorCode} - {Message}", 
                        credentials.ExchangeId, apiEx.ErrorCode, apiEx.Message);
                }
                catch (Exception ex)
                {
                    // Exceptions other than ExchangeApiException, including an
                    // HttpRequestException from the probe, are logged and swallowed here. They
                    // never reach the outer NetworkError handler and leave no error code behind.
                    _logger.LogWarning("{ExchangeId} Spot API credentials validation failed: {Message}", 
                        credentials.ExchangeId, ex.Message);
                }
            }
            
            // 先物API認証テスト
            var futuresService = _serviceFactory.GetService(credentials.ExchangeId, MarketType.Futures);
            if (futuresService != null)
            {
                try
                {
                    // Futures is probed even when spot already succeeded, so the stored list can
                    // name both markets.
                    futuresValid = await futuresService.ValidateCredentials(credentials, cancellationToken);
                    if (futuresValid)
                    {
                        _logger.LogInformation("{ExchangeId} Futures API credentials validated", credentials.ExchangeId);
                    }
                    else
                    {
                        _logger.LogWarning("{ExchangeId} Futures API credentials returned invalid", credentials.ExchangeId);
                    }
                }
                catch (ExchangeApiException apiEx)
                {
                    // The null check keeps a spot error ahead of a futures one; for example, if
                    // both probes throw API errors, the spot error code decides the result.
                    if (lastApiException == null) lastApiException = apiEx;
                    _logger.LogWarning("{ExchangeId} Futures API credentials validation failed: {ErrorCode} - {Message}", 
                        credentials.ExchangeId, apiEx.ErrorCode, apiEx.Message);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("{ExchangeId} Futures API credentials validation failed: {Message}", 
                        credentials.ExchangeId, ex.Message);
                }
            }

            // どちらも無効な場合はエラー
            if (!spotValid && !futuresValid)
            {
                _logger.LogWarning("{ExchangeId} All API credentials failed validation", credentials.ExchangeId);
                // Reached when neither probe returned true, including when the factory had no
                // service for either market. A kept API error is mapped to a result. With none
                // kept, for instance when both probes returned false or threw only non-API
                // exceptions, the result is InvalidCredentials.
                return lastApiException != null 
                    ? MapApiExceptionToValidationResult(lastApiException) 
                    : CredentialValidationResult.InvalidCredentials;
            }

            // 有効な市場種別を記録
            var validMarketTypes = new List<MarketType>();
            // The order is fixed with Spot before Futures, so a result where both are valid logs
            // and stores "Spot,Futures".
            if (spotValid) validMarketTypes.Add(MarketType.Spot);
            if (futuresValid) validMarketTypes.Add(MarketType.Futures);

            _logger.LogInformation("{ExchangeId} credentials validated successfully. Valid market types: {MarketTypes}", 
                credentials.ExchangeId, string.Join(",", validMarketTypes));

            // Store the validated market types
            credentials.SetValidMarketTypes(validMarketTypes);

            // Save credentials
            var saved = await _credentialStorage.Save(credentials);
            
            // A false from storage becomes SaveError, while an exception thrown by Save falls to
            // the outer handlers below. Either way, the valid market types have already been set
            // on the credentials object.
            if (!saved)
            {
                _logger.LogError("Failed to save credentials for {ExchangeId}", credentials.ExchangeId);
                return CredentialValidationResult.SaveError;
            }

            _logger.LogInformation("Credentials saved successfully for {ExchangeId}", credentials.ExchangeId);
            return CredentialValidationResult.Success;
        }
        catch (HttpRequestException httpEx)
        {
            // Only HttpRequestExceptions thrown outside the per-market probes land here, because
            // the probe blocks catch all exceptions themselves.
            _logger.LogError(httpEx, "Network error during credential validation for {ExchangeId}", credentials.ExchangeId);
            return CredentialValidationResult.NetworkError;
        }
        catch (Exception ex)
        {
            // Any other exception raised outside the probes is logged with its stack trace and
            // also reported as NetworkError.
            _logger.LogError(ex, "Unexpected error during credential validation for {ExchangeId}", credentials.ExchangeId);
            return CredentialValidationResult.NetworkError;
        }
    }

    /// <summary>
    /// Validates credentials without saving.
    /// </summary>
    public async Task<CredentialValidationResult> ValidateOnly(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // Same flow as ValidateAndSave, but without storage and with less logging; the format
        // check again returns before any exchange call.
        if (!credentials.IsValid)
        {
            return CredentialValidationResult.InvalidCredentials;
        }

        try
        {
            // 現物と先物の両方をテストして確認済みの市場種別を特定
            bool spotValid = false;
            bool futuresValid = false;
            // Same first-error rule as in ValidateAndSave: the spot API error wins over the
            // futures one.
            ExchangeApiException? lastApiException = null;
            
            // 現物API認証テスト
            var spotService = _serviceFactory.GetService(credentials.ExchangeId, MarketType.Spot);
            if (spotService != null)
            {
                try
                {
                    // Unlike in ValidateAndSave, a false return here is not logged.
                    spotValid = await spotService.ValidateCredentials(credentials, cancellationToken);
                }
                catch (ExchangeApiException apiEx)
                {
                    lastApiException = apiEx;
                    _logger.LogWarning("{ExchangeId} Spot API credentials validation failed: {ErrorCode} - {Message}", 
                        credentials.ExchangeId, apiEx.ErrorCode, apiEx.Message);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("{ExchangeId} Spot API credentials validation failed: {Message}", 
                        credentials.ExchangeId, ex.Message);
                }
            }
            
            // 先物API認証テスト
            var futuresService = _serviceFactory.GetService(credentials.ExchangeId, MarketType.Futures);
            if (futuresService != null)
            {
                try
                {
                    futuresValid = await futuresService.ValidateCredentials(credentials, cancellationToken);
                }
                catch (ExchangeApiException apiEx)
                {
                    if (lastApiException == null) lastApiException = apiEx;
                    _logger.LogWarning("{ExchangeId} Futures API credentials validation failed: {ErrorCode} - {Message}", 
                        credentials.ExchangeId, apiEx.ErrorCode, apiEx.Message);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("{ExchangeId} Futures API credentials validation failed: {Message}", 
                        credentials.ExchangeId, ex.Message);
                }
            }

            // どちらも無効な場合はエラー
            if (!spotValid && !futuresValid)
            {
                // Same decision as in ValidateAndSave: a kept API error is mapped, otherwise the
                // result is InvalidCredentials.
                return lastApiException != null 
                    ? MapApiExceptionToValidationResult(lastApiException) 
                    : CredentialValidationResult.InvalidCredentials;
            }

            // 有効な市場種別を記録
            var validMarketTypes = new List<MarketType>();
            if (spotValid) validMarketTypes.Add(MarketType.Spot);
            if (futuresValid) validMarketTypes.Add(MarketType.Futures);

            // Store the validated market types
            credentials.SetValidMarketTypes(validMarketTypes);

            // Success here means the credentials object now carries its valid market types, but
            // nothing has been saved.
            return CredentialValidationResult.Success;
        }
        catch (HttpRequestException)
        {
            // Network failures outside the probes return NetworkError without logging in this
            // method.
            return CredentialValidationResult.NetworkError;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during credential validation for {ExchangeId}", credentials.ExchangeId);
            return CredentialValidationResult.NetworkError;
        }
    }

    /// <summary>
    /// Maps exchange API error codes to credential validation results.
    /// </summary>
    private static CredentialValidationResult MapApiExceptionToValidationResult(ExchangeApiException apiException)
    {
        // Codes are matched as exact strings. Every code except "40014" ends in
        // InvalidCredentials, through its own arm or the default, so InsufficientPermissions comes
        // only from that one code.
        return apiException.ErrorCode switch
        {
            // Bitget API エラーコード
            "40037" => CredentialValidationResult.InvalidCredentials, // Apikey does not exist
            "40014" => CredentialValidationResult.InsufficientPermissions, // Incorrect permissions
            
            // Binance API エラーコード  
            "-1022" => CredentialValidationResult.InvalidCredentials, // Signature does not match
            
            _ => CredentialValidationResult.InvalidCredentials
        };
    }

    /// <summary>
    /// Checks if credentials exist for an exchange.
    /// </summary>
    public async Task<bool> HasCredentials(string exchangeId)
    {
        // Straight pass-through to storage; no exchange call is made, so stored credentials are
        // not validated again.
        return await _credentialStorage.Exists(exchangeId);
    }

    /// <summary>
    /// Gets credentials for an exchange (if exist).
    /// </summary>
    public async Task<ExchangeCredentials?> GetCredentials(string exchangeId)
    {
        // Returns whatever storage holds, or null when it has nothing for this exchange; the valid
        // market types are not rechecked.
        return await _credentialStorage.Get(exchangeId);
    }

    /// <summary>
    /// Deletes credentials for an exchange.
    /// </summary>
    public async Task<bool> DeleteCredentials(string exchangeId)
    {
        _logger.LogInformation("Deleting credentials for {ExchangeId}", exchangeId);
        // Only a true result logs the second message; a false result is returned without a log
        // entry.
        var deleted = await _credentialStorage.Delete(exchangeId);
        
        if (deleted)
        {
            _logger.LogInformation("Credentials deleted for {ExchangeId}", exchangeId);
        }
        
        return deleted;
    }

    /// <summary>
    /// Gets all configured exchange IDs.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetConfiguredExchanges()
    {
        // Lists exchanges that have stored credentials; this comes from storage, unlike
        // GetSupportedExchanges, which asks the factory.
        return await _credentialStorage.GetAllExchangeIds();
    }

    /// <summary>
    /// Gets all supported exchanges.
    /// </summary>
    public IReadOnlyList<string> GetSupportedExchanges()
    {
        // Reports the factory's list regardless of what storage holds, so it can include exchanges
        // with no saved credentials.
        return _serviceFactory.GetSupportedExchanges();
    }
}
