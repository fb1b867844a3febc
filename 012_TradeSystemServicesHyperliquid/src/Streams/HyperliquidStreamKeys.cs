namespace TradeSystem.Services.Hyperliquid.Streams;

/// <summary>
/// Encodes and decodes Hyperliquid stream keys. Keys flow through the connection pool as
/// plain string identities; this helper is the one place that knows the encoding.
/// </summary>
/// <remarks>
/// <para>Encoding: <c>"&lt;channel&gt;|&lt;coin&gt;"</c> for per-coin streams, with additional
/// <c>"|&lt;interval&gt;"</c> for candles. The global <c>allDexsAssetCtxs</c> stream uses
/// the channel alone.</para>
/// <para>The <c>|</c> separator is unambiguous: HL coin literals are ASCII identifiers
/// (<c>BTC</c>, <c>ETH</c>, <c>@110</c>) and never contain pipes.</para>
/// </remarks>
internal static class HyperliquidStreamKeys
{
    /// <summary>
    /// The separator used between the channel and coin/interval segments. Chosen because
    /// no Hyperliquid coin literal can contain a pipe character.
    /// </summary>
    public const char Separator = '|';

    /// <summary>
    /// L2 order-book channel.
    /// </summary>
    public const string L2BookChannel = "l2Book";

    /// <summary>
    /// Best bid/offer channel.
    /// </summary>
    public const string BboChannel = "bbo";

    /// <summary>
    /// Public trade-stream channel.
    /// </summary>
    public const string TradesChannel = "trades";

    /// <summary>
    /// Candlestick channel.
    /// </summary>
    public const string CandleChannel = "candle";

    /// <summary>
    /// All-dexs asset-context channel.
    /// </summary>
    public const string AllDexsAssetCtxsChannel = "allDexsAssetCtxs";

    /// <summary>
    /// Skip channel.
    /// </summary>
    public const string SkipChannel = "skip";

    /// <summary>
    /// Builds the registry key for an l2Book subscription.
    /// </summary>
    public static string L2Book(string coin) => $"{L2BookChannel}{Separator}{coin}";

    /// <summary>
    /// Builds the registry key for a bbo subscription.
    /// </summary>
    public static string Bbo(string coin) => $"{BboChannel}{Separator}{coin}";

    /// <summary>
    /// Builds the registry key for a trades subscription. Subscriptions are keyed
    /// by coin only.
    /// </summary>
    public static string Trades(string coin) => $"{TradesChannel}{Separator}{coin}";

    /// <summary>
    /// Builds the registry key for a candle subscription.
    /// </summary>
    public static string Candle(string coin, string interval) =>
        $"{CandleChannel}{Separator}{coin}{Separator}{interval}";

    /// <summary>
    /// Builds the registry key for the all-dexs-asset-ctxs subscription.
    /// </summary>
    public static string AllDexsAssetCtxs => AllDexsAssetCtxsChannel;

    /// <summary>
    /// Builds the registry key for a skip subscription.
    /// </summary>
    public static string Skip(string symbol) => $"{SkipChannel}{Separator}{symbol}";

    /// <summary>
    /// Parses a key into its channel/coin/interval components. For per-coin keys, the
    /// returned <c>channel</c> is the first segment; <c>coin</c> is the second; <c>interval</c>
    /// is the third segment when present (otherwise <see langword="null"/>).
    /// </summary>
    /// <param name="key">The registry key originally produced by <see cref="L2Book"/>, etc.</param>
    /// <param name="channel">
    /// When this method returns <see langword="true"/>, the channel name (e.g. <c>"l2Book"</c>).
    /// </param>
    /// <param name="coin">
    /// When this method returns <see langword="true"/>, the coin literal (or empty for global keys).
    /// </param>
    /// <param name="interval">
    /// When this method returns <see langword="true"/>, the candle interval (or
    /// <see langword="null"/> for keys without one).
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the key parsed cleanly; otherwise <see langword="false"/>.
    /// </returns>
    public static bool TryParse(string key, out string channel, out string coin, out string? interval)
    {
        // The out values are set before any early return, so callers never read unassigned values
        // on failure.
        channel = string.Empty;
        coin = string.Empty;
        interval = null;

        if (string.IsNullOrEmpty(key))
            return false;

        var firstSep = key.IndexOf(Separator);
        if (firstSep < 0)
        {
            // No separator: global channel (e.g. "allDexsAssetCtxs").
            channel = key;
            // A key with no separator always parses, whatever its text is; BuildSubscription
            // decides if the channel is known.
            return true;
        }

        channel = key[..firstSep];
        var rest = key[(firstSep + 1)..];

        var secondSep = rest.IndexOf(Separator);
        if (secondSep < 0)
        {
            coin = rest;
        }
        else
        {
            coin = rest[..secondSep];
            // Everything after the second separator becomes the interval, including any further
            // separators. For example "candle|BTC|1m" gives channel "candle", coin "BTC", interval
            // "1m".
            interval = rest[(secondSep + 1)..];
        }

        // A key such as "|BTC" fails because its channel is empty; "l2Book|" succeeds with an
        // empty coin.
        return channel.Length > 0;
    }
}
