/*
 * Holds the JSON shapes of two stream message kinds: trade messages carry a topic and a list of
 * trade items, while wallet messages carry a topic, a creation time and a list of accounts with
 * per-coin figures. As in the REST balance types, amounts and prices stay strings, and only the
 * trade time and creation time are numeric.
 */
using System.Text.Json.Serialization;

namespace Bybit.Payloads;

internal sealed class TradeStreamMessage
{
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("data")]
    public List<TradeStreamItem>? Data { get; set; }
}

internal sealed class TradeStreamItem
{
    [JsonPropertyName("T")]
    public long TradeTime { get; set; }

    /// <summary>
    /// The keys "s" and "S" differ only in case, so they land in separate properties only while
    /// property-name matching is case-sensitive.
    /// </summary>
    [JsonPropertyName("s")]
    public string Symbol { get; set; }

    [JsonPropertyName("S")]
    public string Side { get; set; }

    [JsonPropertyName("v")]
    public string Volume { get; set; }

    [JsonPropertyName("p")]
    public string Price { get; set; }

    [JsonPropertyName("i")]
    public string TradeId { get; set; }
}

internal sealed class WalletStreamMessage
{
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("creationTime")]
    public long CreationTime { get; set; }

    [JsonPropertyName("data")]
    public List<WalletAccount>? Data { get; set; }
}

internal sealed class WalletAccount
{
    [JsonPropertyName("accountType")]
    public string? AccountType { get; set; }

    [JsonPropertyName("totalEquity")]
    public string? TotalEquity { get; set; }

    [JsonPropertyName("totalWalletBalance")]
    public string? TotalWalletBalance { get; set; }

    [JsonPropertyName("totalPerpUPL")]
    public string? TotalPerpUPL { get; set; }

    [JsonPropertyName("totalAvailableBalance")]
    public string? TotalAvailableBalance { get; set; }

    [JsonPropertyName("coin")]
    public List<WalletCoin>? Coin { get; set; }
}

/// <summary>
/// Carries more per-coin fields than AccountCoinDto, adding equity, cumulative realised PnL and the
/// locked amount.
/// </summary>
internal sealed class WalletCoin
{
    [JsonPropertyName("coin")]
    public string? Coin { get; set; }

    [JsonPropertyName("equity")]
    public string? Equity { get; set; }

    [JsonPropertyName("walletBalance")]
    public string? WalletBalance { get; set; }

    [JsonPropertyName("unrealisedPnl")]
    public string? UnrealisedPnl { get; set; }

    [JsonPropertyName("cumRealisedPnl")]
    public string? CumRealisedPnl { get; set; }

    [JsonPropertyName("locked")]
    public string? Locked { get; set; }

    [JsonPropertyName("availableToWithdraw")]
    public string? AvailableToWithdraw { get; set; }
}
