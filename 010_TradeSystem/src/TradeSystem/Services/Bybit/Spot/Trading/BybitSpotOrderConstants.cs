namespace TradeSystem.Services.Bybit;

/// <summary>Query names and values of <c>GET /v5/order/realtime</c>.</summary>
public static class QueryConstants
{
    public const string Category = "category";

    /// <summary>Appended after the category: the largest page the endpoint gives.</summary>
    public const string PageLimitSuffix = "&limit=50";

    public const string OpenOnly = "openOnly";
    public const string Symbol = "symbol";

    /// <summary>orderStatus of a conditional order not yet triggered.</summary>
    public const string Untriggered = "Untriggered";

    // stopOrderType values.
    public const string TakeProfit = "TakeProfit";
    public const string PartialTakeProfit = "PartialTakeProfit";
    public const string StopLoss = "StopLoss";
    public const string PartialStopLoss = "PartialStopLoss";
    public const string TrailingStop = "TrailingStop";
}

/// <summary>openOnly values other than the default 0 (open orders).</summary>
public static class OpenOnly
{
    public const string PartiallyFilledStopOrders = "1";
}

/// <summary>Text logged for a query sent without openOnly.</summary>
public static class OpenOnlyLogText
{
    public const string UseDefault = "default";
}

/// <summary>orderStatus values of open orders.</summary>
public static class NormalOrderStatus
{
    public const string New = "New";
    public const string PartiallyFilled = "PartiallyFilled";
}

/// <summary>Order sides, compared after upper-casing.</summary>
public static class NormalOrderSide
{
    public const string Buy = "BUY";
    public const string Sell = "SELL";
}

/// <summary>Order types, compared after upper-casing.</summary>
public static class NormalOrderType
{
    public const string Limit = "LIMIT";
    public const string LimitMaker = "LIMIT_MAKER";
    public const string Market = "MARKET";
}

public static class ExchangeConstants
{
    public const string Bybit = "Bybit";
}

/// <summary>
/// orderLinkId prefixes that BybitOrderExecutionService gives its stop orders: "stop-" for a
/// manual stop, "fill-" for a protective stop-loss, "take-" for a take-profit.
/// </summary>
public static class ClientOrderIdConstants
{
    public const string ManualStop = "stop-";
    public const string ProtectiveStopLoss = "fill-";
    public const string TakeProfit = "take-";
}
