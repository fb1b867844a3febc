namespace TradeSystem.Licensing.Model;

using System.Text.Json.Serialization;

/// <summary>
/// Top-level файл лицензии: обёртка payload + sig.
/// </summary>
public sealed class LicenseFile
{
    /// <summary>
    /// The payload is the part the signature covers. Its bytes come from
    /// LicensePayloadCanonicalizer, not from how this file happens to be formatted.
    /// </summary>
    [JsonPropertyName("payload")]
    public LicensePayload Payload { get; set; } = new();

    /// <summary>
    /// This holds the signature over the canonical payload bytes. It defaults to empty, so a file
    /// with no "sig" still deserializes and is left for the validator to reject.
    /// </summary>
    [JsonPropertyName("sig")]
    public string Signature { get; set; } = string.Empty;
}
