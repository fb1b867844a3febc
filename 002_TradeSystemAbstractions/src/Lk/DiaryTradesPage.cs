/*
 * One page of diary trades plus Total, Page and PageSize; List starts as an empty array rather
 * than null.
 */
using System.Collections.Generic;

namespace TradeSystem.Abstractions.Lk;

/// <summary>
/// Страница трейдов дневника.
/// </summary>
public sealed class DiaryTradesPage
{
    public int Total { get; init; }

    public int Page { get; init; }

    public int PageSize { get; init; }

    public IReadOnlyList<DiaryTrade> List { get; init; } = Array.Empty<DiaryTrade>();
}
