/*
 * Collects the fixed Bybit spot names: the exchange id and the category value used with the V5
 * API, the public REST paths for tickers and instruments, and the log templates of the spot
 * market-data services. The templates are identified by short codes.
 */
namespace TradeSystem.Services.Bybit;

/// <summary>Bybit spot names.</summary>
public static class ConstBybitSpot
{
    public const string ExchangeId = "Bybit";
    /// <summary>
    /// The lower-case category is the value that appears in the V5 query strings below.
    /// MarketTypeLabel is the capitalised form used in text.
    /// </summary>
    public const string CategoryValue = "spot";
    public const string MarketTypeLabel = "Spot";
}

/// <summary>Bybit spot public REST paths, relative to the spot REST host.</summary>
public static class ConstBybitSpotRest
{
    /// <summary>
    /// Both paths already carry category=spot as their query. Any further parameter must therefore
    /// be appended with &amp; and not with ?.
    /// </summary>
    public const string TickersUrl = "/v5/market/tickers?category=spot";
    public const string InstrumentsInfoUrl = "/v5/market/instruments-info?category=spot";
}

/// <summary>Log templates of the Bybit spot market-data services.</summary>
public static class ConstBybitSpotLogMessages
{
    public const string Bybit00101 = "Bybit Spot: loading instruments from {Url}";
    public const string Bybit001 = "Bybit Spot: instruments reply is empty or rejected";
    public const string Bybit002 = "Bybit Spot: {Symbol} has no quotePrecision";
    public const string Bybit00102 = "Bybit Spot: loaded {Count} instruments (quotePrecision present {Recovered}, missing {Missing})";
    public const string Bybit003 = "Bybit Spot: failed to load instruments";
    public const string Bybit008 = "Bybit Spot: requesting tickers";
    public const string Bybit009 = "Bybit Spot: tickers HTTP status {StatusCode} in {ElapsedMs}ms";
    public const string Bybit010 = "Bybit Spot: tickers reply size {Size} bytes";
    public const string Bybit011 = "Bybit Spot: tickers reply is empty. RetCode: {RetCode}";
    /// <summary>
    /// Skipped is logged next to Count, so tickers left out of the result can be told apart from
    /// tickers that were never in the reply.
    /// </summary>
    public const string Bybit012 = "Bybit Spot: {Count} tickers, {Skipped} skipped, in {ElapsedMs}ms";
    public const string Bybit013 = "Bybit Spot: tickers HTTP error after {ElapsedMs}ms: {Message}";
    public const string Bybit014 = "Bybit Spot: tickers JSON error after {ElapsedMs}ms: {Message}";
    public const string Bybit015 = "Bybit Spot: tickers request failed after {ElapsedMs}ms";
}
