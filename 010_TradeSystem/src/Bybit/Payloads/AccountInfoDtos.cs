/*
 * Describes the JSON body of the signed wallet-balance request: a response carries a return code
 * and message, a result wraps a list of account entries, and each entry holds account totals plus
 * a per-coin list. All amounts stay strings here; BybitAccountInfoService parses them with
 * ParseDecimal, and ValidateCredentials treats a RetCode of zero as success.
 */
using System.Text.Json.Serialization;

namespace Bybit.Payloads;

internal sealed class AccountInfoResponse
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }
    [JsonPropertyName("retMsg")]
    public string? RetMsg { get; set; }
    [JsonPropertyName("result")]
    public AccountInfoResult? Result { get; set; }
}

internal sealed class AccountInfoResult
{
    [JsonPropertyName("list")]
    public List<AccountInfoEntry>? List { get; set; }
}

internal sealed class AccountInfoEntry
{
    [JsonPropertyName("accountType")]
    public string? AccountType { get; set; }
    [JsonPropertyName("totalWalletBalance")]
    public string? TotalWalletBalance { get; set; }
    [JsonPropertyName("totalPerpUPL")]
    public string? TotalPerpUPL { get; set; }
    [JsonPropertyName("totalAvailableBalance")]
    public string? TotalAvailableBalance { get; set; }
    /// <summary>
    /// Null when the key is absent; MapAccountInfo skips an entry whose coin list is null.
    /// </summary>
    [JsonPropertyName("coin")]
    public List<AccountCoinDto>? Coin { get; set; }
}

internal sealed class AccountCoinDto
{
    [JsonPropertyName("coin")]
    public string? Coin { get; set; }
    [JsonPropertyName("walletBalance")]
    public string? WalletBalance { get; set; }
    [JsonPropertyName("availableToWithdraw")]
    public string? AvailableToWithdraw { get; set; }
    [JsonPropertyName("unrealisedPnl")]
    public string? UnrealisedPnl { get; set; }
}
