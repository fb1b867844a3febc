namespace TradeSystem.Services.Bybit;

/// <summary>Bybit V5 names shared by the spot and linear services.</summary>
public static class BybitConstants
{
    public const string ExchangeId = "Bybit";

    /// <summary>All linear tickers in one request, relative to the linear REST host.</summary>
    public const string AllTickersEndpoint = "/v5/market/tickers?category=linear";

    /// <summary>Public ticker topic of one symbol, e.g. "tickers.BTCUSDT".</summary>
    public static string FormatTickersTopic(string symbol) => "tickers." + symbol;

    public static class MarketTypeLabels
    {
        public const string Spot = "Spot";
        public const string Futures = "Futures";
    }

    /// <summary>Property names of the public stream messages.</summary>
    public static class Json
    {
        public const string Type = "type";
        public const string Data = "data";
        public const string Symbol = "symbol";
        public const string Snapshot = "snapshot";
        public const string DeltaUpdate = "delta";
        public const string LastPrice = "lastPrice";
        public const string Price24hPcnt = "price24hPcnt";
        public const string Turnover24h = "turnover24h";
        public const string HighPrice24h = "highPrice24h";
        public const string LowPrice24h = "lowPrice24h";
        public const string Bid1Price = "bid1Price";
        public const string Ask1Price = "ask1Price";
    }
}

/// <summary>Bybit linear (USDT perpetual) names.</summary>
public static class BybitLinearConstants
{
    public const string ExchangeId = "Bybit";

    /// <summary>Key of the Bybit entry in the credential storage.</summary>
    public const string ExchangeName = "Bybit";

    public const string LinearMarketTypeLabel = "Linear";

    /// <summary>Public order-book topic prefix of depth 1; the symbol follows, e.g. "orderbook.1.BTCUSDT".</summary>
    public const string TopOfBookChannel = "orderbook.1.";

    public const string ExecutionListPath = "/v5/execution/list";
    public const string ExecutionLimitParamPrefix = "category=linear&limit=";
    public const string ExecutionSymbolParamPrefix = "&symbol=";
    public const string ExecutionStartTimeParamPrefix = "&startTime=";
    public const string ExecutionEndTimeParamPrefix = "&endTime=";

    /// <summary>execType of a fill (others are funding, settlement, ...).</summary>
    public const string ExecutionTradeType = "Trade";

    /// <summary>Side tokens, compared after upper-casing the wire side.</summary>
    public const string OrderSideBuyToken = "BUY";
    public const string OrderSideSellToken = "SELL";

    public const string DefaultFeeCurrency = "USDT";
}
