/*
 * JSON model of a diary reason tag with id, type and name, plus a derived reason kind.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Abstractions.Lk;

/// <summary>
/// Причина входа/выхода из дневника — тег из ЛК (id/name/type).
/// </summary>
public sealed class DiaryReasonTag
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = null!;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Only a Type of "exit", in any letter case, gives Exit; any other value, null included, gives
    /// Entry.
    /// </summary>
    [JsonIgnore]
    public DiaryReasonType ReasonType =>
        string.Equals(Type, "exit", StringComparison.OrdinalIgnoreCase)
            ? DiaryReasonType.Exit
            : DiaryReasonType.Entry;
}
