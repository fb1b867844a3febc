/*
 * Query parameters for diary trades; by default they ask for page 1 of 50 rows sorted by openTime,
 * newest first.
 */
namespace TradeSystem.Abstractions.Lk;

/// <summary>
/// Параметры выборки трейдов дневника.
/// </summary>
public sealed class DiaryTradeFilter
{
    public long? StartTimeMs { get; set; }

    public long? EndTimeMs { get; set; }

    public string? Symbol { get; set; }

    public string? Side { get; set; }

    public string? Profitability { get; set; }

    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 50;

    /// <summary>
    /// The sort is written as field:direction, as in the default.
    /// </summary>
    public string Sort { get; set; } = "openTime:desc";
}
