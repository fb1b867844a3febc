/*
 * JSON model of one diary trade, with every JSON field name given explicitly. Every field but Id
 * is nullable, so a value the server leaves out stays null. Reasons come in two forms: plain
 * string lists and lists of DiaryReasonTag objects, whose own Type decides each tag's ReasonType.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeSystem.Abstractions.Lk;

/// <summary>
/// Запись дневника трейдов с сервера личного кабинета.
/// Для каждого свойства имя JSON-поля указано явно.
/// </summary>
public sealed class DiaryTrade
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("documentId")]
    public string? DocumentId { get; set; }

    [JsonPropertyName("exchange")]
    public string? Exchange { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    /// <summary>
    /// DateTimeOffset keeps the offset written in the JSON time string.
    /// </summary>
    [JsonPropertyName("openTime")]
    public DateTimeOffset? OpenTime { get; set; }

    [JsonPropertyName("closeTime")]
    public DateTimeOffset? CloseTime { get; set; }

    [JsonPropertyName("openPrice")]
    public decimal? OpenPrice { get; set; }

    [JsonPropertyName("closePrice")]
    public decimal? ClosePrice { get; set; }

    /// <summary>
    /// The C# name differs from the JSON field: Quantity reads and writes qty.
    /// </summary>
    [JsonPropertyName("qty")]
    public decimal? Quantity { get; set; }

    /// <summary>
    /// RealizedPnl reads and writes the JSON field pnl.
    /// </summary>
    [JsonPropertyName("pnl")]
    public decimal? RealizedPnl { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Reasons as plain strings, kept alongside the structured EntryReasonTags and ExitReasonTags
    /// lists.
    /// </summary>
    [JsonPropertyName("entryReasons")]
    public List<string>? EntryReasons { get; set; }

    [JsonPropertyName("exitReasons")]
    public List<string>? ExitReasons { get; set; }

    /// <summary>
    /// Связанные с трейдом теги-причины из справочника ЛК (id/name/type).
    /// </summary>
    [JsonPropertyName("entryReasonTags")]
    public List<DiaryReasonTag>? EntryReasonTags { get; set; }

    /// <summary>
    /// The exit-side counterpart of EntryReasonTags.
    /// </summary>
    [JsonPropertyName("exitReasonTags")]
    public List<DiaryReasonTag>? ExitReasonTags { get; set; }
}
