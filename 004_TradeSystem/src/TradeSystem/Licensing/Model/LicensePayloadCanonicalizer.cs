/*
 * Serializes a license payload to compact UTF-8 JSON through one shared options object.
 */
namespace TradeSystem.Licensing.Model;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Детерминированная сериализация payload.
/// </summary>
public static class LicensePayloadCanonicalizer
{
    /// <summary>
    /// Never ignoring properties keeps null and default members in the output, so the bytes do not
    /// change shape with their values.
    /// </summary>
    private static readonly JsonSerializerOptions OptionsValue = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static byte[] ToCanonicalBytes(LicensePayload payload)
    {
        return JsonSerializer.SerializeToUtf8Bytes(payload, OptionsValue);
    }
}
