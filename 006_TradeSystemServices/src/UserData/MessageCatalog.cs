namespace TradeSystem.Services.UserData;

/// <summary>
/// Log message templates of the user-data composites.
/// </summary>
public static class MessageCatalog
{
    /// <summary>{MarketType}, {LoaderCount}</summary>
    public const string I21001 = "Loading open orders for {MarketType} from {LoaderCount} loaders";

    /// <summary>{MarketType}, {Count}</summary>
    public const string I21002 = "Loaded open orders for {MarketType}: {Count}";
}
