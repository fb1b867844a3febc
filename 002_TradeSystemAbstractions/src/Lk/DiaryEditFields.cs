/*
 * A partial edit of a diary trade: each non-null property names a field to change, and HasAny
 * tells whether any of them is set.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeSystem.Abstractions.Lk;

/// <summary>
/// Изменяемые поля записи дневника; null — поле не меняется.
/// </summary>
public sealed class DiaryEditFields
{
    public IReadOnlyList<string>? EntryReasons { get; set; }

    public IReadOnlyList<string>? ExitReasons { get; set; }

    public string? Description { get; set; }

    public IReadOnlyList<int>? EntryReasonTagIds { get; set; }

    public IReadOnlyList<int>? ExitReasonTagIds { get; set; }

    /// <summary>
    /// JsonIgnore keeps this computed flag out of JSON; an empty list still counts as set, because
    /// only null is checked.
    /// </summary>
    [JsonIgnore]
    public bool HasAny =>
        EntryReasons != null
        || ExitReasons != null
        || Description != null
        || EntryReasonTagIds != null
        || ExitReasonTagIds != null;
}
