/*
 * Binds an account channel push from JSON, where one envelope carries its subscription details and
 * a list of per-coin balance entries.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.UserData.Dto;

public sealed class BitgetSpotAccountWsMessage
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("arg")]
    public BitgetSpotAccountWsArg? Arg { get; set; }

    [JsonPropertyName("data")]
    public List<BitgetSpotAccountWsItem>? Data { get; set; }

    /// <summary>
    /// Unlike the string fields, the timestamp binds straight to a long.
    /// </summary>
    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}

public sealed class BitgetSpotAccountWsArg
{
    [JsonPropertyName("instType")]
    public string? InstType { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("coin")]
    public string? Coin { get; set; }
}

/// <summary>
/// Each balance figure stays a string, so callers have to parse amounts themselves, and a missing
/// field is null.
/// </summary>
public sealed class BitgetSpotAccountWsItem
{
    [JsonPropertyName("coin")]
    public string? Coin { get; set; }

    [JsonPropertyName("available")]
    public string? Available { get; set; }

    [JsonPropertyName("frozen")]
    public string? Frozen { get; set; }

    [JsonPropertyName("locked")]
    public string? Locked { get; set; }

    [JsonPropertyName("limitAvailable")]
    public string? LimitAvailable { get; set; }

    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }
}
