namespace TradeSystem.Services.Hyperliquid;

/// <summary>
/// Constants for the Hyperliquid exchange integration.
/// </summary>
public static class HyperliquidExchange
{
    /// <summary>
    /// Canonical exchange id (case-insensitive comparison matches <c>"Hyperliquid"</c>).
    /// </summary>
    public const string Id = "Hyperliquid";

    /// <summary>
    /// REST base URL. All endpoints are POST <c>/info</c> (except <c>/exchange</c> for signed
    /// ops); endpoint selection is via the JSON <c>type</c> discriminator in the body.
    /// </summary>
    public const string RestUrl = "https://api.hyperliquid.xyz";

    /// <summary>
    /// Mainnet WebSocket URL. Same URL serves perp and spot — subscriptions are routed by
    /// the coin literal (<c>"BTC"</c> for perp, <c>"@&lt;pairIndex&gt;"</c> for spot).
    /// </summary>
    public const string WsUrl = "wss://api.hyperliquid.xyz/ws";

    /// <summary>POST endpoint for every read-side REST query.</summary>
    public const string InfoPath = "/info";

    /// <summary>
    /// Hyperliquid quotes everything in USDC; this string is used to derive canonical symbols.
    /// </summary>
    public const string QuoteAsset = "USDC";

    /// <summary>
    /// Cap on <c>l2Book</c> depth — both per stream subscription and
    /// per <c>l2Book</c> REST response.
    /// </summary>
    public const int MaxBookLevels = 20;

    /// <summary>
    /// Maximum number of significant digits in a price.
    /// </summary>
    public const int MaxSignificantDigits = 5;

    /// <summary>
    /// Decimal-place cap on perp prices.
    /// </summary>
    public const int PerpMaxPriceDecimals = 6;

    /// <summary>
    /// Decimal-place cap on spot prices.
    /// </summary>
    public const int SpotMaxPriceDecimals = 8;

    /// <summary>
    /// Maximum number of candles per HTTP request.
    /// </summary>
    public const int MaxCandleHistory = 5000;

    /// <summary>
    /// Rate-limit weight assigned to every info endpoint <b>except</b> <c>exchangeStatus</c>.
    /// </summary>
    public const int LightRequestWeight = 2;

    /// <summary>
    /// Rate-limit weight for <c>exchangeStatus</c>.
    /// </summary>
    public const int HeavyRequestWeight = 20;

    /// <summary>
    /// Minimum acceptable order notional in <b>quote</b> asset.
    /// </summary>
    public const decimal MinNotional = 10m;
}
