/*
 * Shapes of the impulse polling API: a response carries a batch of Telegram posts, a LastSeq
 * number, an Unavailable flag and an optional instrument map.
 */
namespace TradeSystem.Abstractions.Impulses;

using System.Collections.Generic;
using TradeSystem.Core.Impulses;

// DTOs of the impulse polling API.
public sealed class ImpulseTelegramPost
{
    /// <summary>
    /// The non-nullable strings start as empty text rather than null.
    /// </summary>
    public string PostUid { get; set; } = "";
    public string ChatId { get; set; } = "";
    public int MessageId { get; set; }
    public string? AuthorKey { get; set; }
    public string? SourcePageUrl { get; set; }
    public string? PostUrl { get; set; }
    public string? Text { get; set; }
    public string SourceKind { get; set; } = "";
    public string CollectedVia { get; set; } = "";
    public DateTimeOffset? PostedAtUtc { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
}

public sealed class ImpulsePollResponse
{
    /// <summary>
    /// Items starts as an empty list, so a response built without posts has zero items instead of
    /// null.
    /// </summary>
    public List<ImpulseTelegramPost> Items { get; set; } = [];
    public long LastSeq { get; set; }
    public bool Unavailable { get; set; }
    public ImpulseInstrumentMap? InstrumentMap { get; set; }
}
