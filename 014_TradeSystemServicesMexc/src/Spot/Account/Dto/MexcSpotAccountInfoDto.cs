/*
 * Receives the JSON body of the MEXC Spot account endpoint, matched by property name. When fields
 * are absent, AccountType defaults to empty and Balances to an empty list, so the mapper can
 * iterate Balances directly.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Spot.Account.Dto;

/// <summary>
/// DTO for MEXC Spot account information response.
/// </summary>
public sealed class MexcSpotAccountInfoDto
{
    [JsonPropertyName("canTrade")]
    public bool CanTrade { get; set; }

    [JsonPropertyName("canWithdraw")]
    public bool CanWithdraw { get; set; }

    [JsonPropertyName("canDeposit")]
    public bool CanDeposit { get; set; }

    [JsonPropertyName("accountType")]
    public string AccountType { get; set; } = string.Empty;

    [JsonPropertyName("balances")]
    public List<MexcSpotBalanceDto> Balances { get; set; } = new();
}
