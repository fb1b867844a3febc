using System.Text.Json.Serialization;

namespace AlgoOrderModels;

/// <summary>
/// Represents the top-level response for an OKX account balance query.
/// </summary>
internal sealed class AccountBalanceResponse
{
    /// <summary>
    /// Response status code; the credential check treats only a value equal to the success code as
    /// valid.
    /// </summary>
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    /// <summary>
    /// May be null or empty, in which case the mapped account has no balances.
    /// </summary>
    [JsonPropertyName("data")]
    public List<AccountBalanceData>? Data { get; set; }
}

/// <summary>
/// Represents a single account entry containing total equity and per-currency balance details.
/// </summary>
internal sealed class AccountBalanceData
{
    [JsonPropertyName("totalEq")]
    public string? TotalEq { get; set; }

    /// <summary>
    /// Last update time of the account data, kept as the raw string from the response.
    /// </summary>
    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }

    [JsonPropertyName("details")]
    public List<BalanceDetail>? Details { get; set; }
}

/// <summary>
/// Represents the balance details for a single currency within an OKX account.
/// </summary>
internal sealed class BalanceDetail
{
    [JsonPropertyName("ccy")]
    public string? Ccy { get; set; }

    [JsonPropertyName("availBal")]
    public string? AvailBal { get; set; }

    [JsonPropertyName("frozenBal")]
    public string? FrozenBal { get; set; }

    /// <summary>
    /// Total balance; only this value, not availBal plus frozenBal, decides whether a currency
    /// counts as empty.
    /// </summary>
    [JsonPropertyName("bal")]
    public string? Bal { get; set; }

    /// <summary>
    /// Equity in USD, read but not used when building the balance list.
    /// </summary>
    [JsonPropertyName("eqUsd")]
    public string? EqUsd { get; set; }
}
