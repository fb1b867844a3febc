/*
 * Holds fixed strings of the Bybit V5 account code: one signed REST path, and the log templates
 * used when fetching the wallet balance and when validating credentials.
 */
namespace TradeSystem.Services.Bybit.Common.Constants;

/// <summary>Signed account paths, relative to the REST host.</summary>
public static class BybitPaths
{
    public const string WalletBalance = "/v5/account/wallet-balance";
}

/// <summary>Log templates of BybitAccountInfoService.</summary>
public static class BybitAccountInfoLog
{
    public const string FetchingV5 = "Bybit V5: fetching unified account wallet balance";
    public const string ValidatingV5 = "Bybit V5: validating credentials";
    public const string CredentialsValidV5 = "Bybit V5: credentials are valid";
    /// <summary>
    /// The braced names are structured-log placeholders. The logger fills them by position from the
    /// call's arguments.
    /// </summary>
    public const string CredentialsInvalidV5 = "Bybit V5: credentials rejected: RetCode={RetCode}, RetMsg={RetMsg}";
    public const string ApiValidationFailed = "Bybit V5: credential validation request failed: {Message}";
    public const string ErrorValidating = "Bybit V5: error while validating credentials";
}
