using TradeSystem.Core.Common;

namespace TradeSystem.Core.Listings;

/// <summary>
/// Query filter. `null` on every nullable property means "don't filter on that field."
/// `SymbolContains` is a case-insensitive substring match on DisplaySymbol.
/// </summary>
public sealed record ListingFilter
{
    /// <summary>
    /// Null or any other unset property applies no filter on that field; set properties combine to
    /// narrow the result.
    /// </summary>
    public IReadOnlyList<string>? Exchanges { get; init; }
    public MarketType? MarketType { get; init; }
    public ListingStatus? Status { get; init; }
    public string? SymbolContains { get; init; }
}
