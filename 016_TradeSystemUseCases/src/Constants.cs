using TradeSystem.Core.Common;

namespace TradeSystem.UseCases;

/// <summary>
/// Constants shared by the use cases.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Exchange-id prefix of the exchange family whose live and demo connections may not be active
    /// at the same time.
    /// </summary>
    public const string AuthorizedExchange = ExchangeIds.Binance;

    /// <summary>
    /// Placeholder appended to the visible start of a masked API key (the same one the named
    /// connection storage writes).
    /// </summary>
    public const string MaskedPlaceholder = "****";
}
