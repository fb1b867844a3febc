using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bitget.Common;

/// <summary>
/// Bitget API values: exchange id, REST paths, order fields, WebSocket channel names.
/// </summary>
public static class BitgetConstants
{
    public const string ExchangeId = ExchangeIds.Bitget;

    public static class Exchange
    {
        public const string ExchangeId = ExchangeIds.Bitget;
    }

    /// <summary>Market labels used in the logs of the signed services.</summary>
    public static class MarketType
    {
        public const string Spot = "Spot";
    }

    /// <summary>Product lines of the contract markets.</summary>
    public static class MarketTypes
    {
        public const string USDT_CONTRACT = "USDT-FUTURES";
        public const string USDC_CONTRACT = "USDC-FUTURES";
    }

    /// <summary>Spot trade REST paths (API v2).</summary>
    public static class Endpoints
    {
        public const string OrderPlace = "/api/v2/spot/trade/place-order";
        public const string SpotOrderCancel = "/api/v2/spot/trade/cancel-order";
        public const string SpotModify = "/api/v2/spot/trade/cancel-replace-order";
        public const string SpotPlanOrderPlace = "/api/v2/spot/trade/place-plan-order";
        public const string SpotPlanOrderModify = "/api/v2/spot/trade/modify-plan-order";
        public const string SpotPlanOrderCancel = "/api/v2/spot/trade/cancel-plan-order";
    }

    public static class ErrorCodes
    {
        public const string OK = BitgetApiErrorCodes.Success;
    }

    public static class OrderSide
    {
        public const string Buy = "buy";
        public const string Sell = "sell";
    }

    public static class OrderType
    {
        public const string Limit = "limit";
        public const string Market = "market";
    }

    public static class OrderStatus
    {
        /// <summary>Status reported for an order the exchange has just accepted.</summary>
        public const string PendingTrade = "live";

        /// <summary>Side texts of the fills reply.</summary>
        public const string Buy = "buy";
        public const string Sell = "sell";
    }

    /// <summary>Values of the order's "force" field.</summary>
    public static class TimeInForce
    {
        public const string GoodTillCancel = "gtc";
        public const string ImmediateOrCancel = "ioc";
        public const string FillOrKill = "fok";
        public const string PostOnly = "post_only";
    }

    public static class TriggerType
    {
        public const string MarketPrice = "mark_price";
    }

    /// <summary>
    /// Two-character clientOid prefixes that carry the order's purpose; an entry order has none.
    /// </summary>
    public static class ClientOidPrefix
    {
        public const string Entry = "";
        public const string StopLimit = "SL";
        public const string TakeProfitLimit = "TP";
        public const string TrailingStop = "TS";
    }

    public static class Spot
    {
        public const string TradeScopeMaker = "maker";
    }

    /// <summary>Kline channel names of the public WebSocket.</summary>
    public static class IntervalTimes
    {
        public const string ONE_MIN = "candle1m";
        public const string FIVE_MIN = "candle5m";
        public const string FIFTEEN_MIN = "candle15m";
        public const string ONE_HOUR = "candle1H";
        public const string FOUR_HOUR = "candle4H";
    }
}

/// <summary>Codes of the Bitget reply envelope.</summary>
public static class BitgetApiErrorCodes
{
    public const string Success = "00000";
}

/// <summary>Hold sides of a USDT-futures position.</summary>
public static class BitgetUsdtFuturesSides
{
    public const string Long = "long";
    public const string Short = "short";
}
