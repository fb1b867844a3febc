namespace TradeSystem.Licensing.Model;

using System.Text.Json.Serialization;

/// <summary>
/// The signed part of a licence file: the hardware it is bound to and when it expires.
/// </summary>
public sealed class LicensePayload
{
    [JsonPropertyName("hwid")]
    public string HardwareId { get; set; } = string.Empty;

    [JsonPropertyName("exp")]
    public DateTimeOffset? ExpiresAt { get; set; }
}
