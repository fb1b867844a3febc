using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc
{
    /// <summary>
    /// MEXC spot REST constants: exchange id, the order path and the order field values of the v3 API.
    /// </summary>
    internal static class MexcConstants
    {
        public const string ExchangeId = ExchangeIds.Mexc;

        /// <summary>Signed order endpoint (POST places, DELETE cancels).</summary>
        public const string SpotOrderPath = "/api/v3/order";

        public const string OrderSideBuy = "BUY";
        public const string OrderSideSell = "SELL";

        public const string OrderTypeLimit = "LIMIT";
        public const string OrderTypeMarket = "MARKET";
        public const string OrderTypeLimitMaker = "LIMIT_MAKER";

        /// <summary>Status reported for an order the exchange has just accepted.</summary>
        public const string OrderStatusNew = "NEW";
    }

    /// <summary>MEXC spot services' exchange id.</summary>
    internal static class MexcSpotConstants
    {
        public const string ExchangeId = ExchangeIds.Mexc;
    }

    /// <summary>Exchange ids under the names the MEXC services use.</summary>
    internal static class Exchanges
    {
        public const string MexcId = ExchangeIds.Mexc;
        public const string MexcSpot = ExchangeIds.Mexc;
    }

    /// <summary>
    /// MEXC futures WebSocket stream names. A stream is named <c>channel:SYMBOL</c> or
    /// <c>channel:SYMBOL:INTERVAL</c> (see MexcFuturesExchangeProtocol).
    /// </summary>
    internal static class MexcConfig
    {
        public const string ExchangeId = ExchangeIds.Mexc;

        public static class Streams
        {
            /// <summary>kline:SYMBOL:INTERVAL, rendered as sub.kline with symbol and interval.</summary>
            public const string KlineStreamPrefix = "kline:";
            public const string KlineStreamSuffix = ":";
        }

        /// <summary>Futures kline intervals as the WebSocket and REST API name them.</summary>
        public static class Intervals
        {
            public const string Kline1m = "Min1";
            public const string Kline5m = "Min5";
            public const string Kline15m = "Min15";
            public const string Kline60m = "Min60";
        }
    }

    /// <summary>MEXC futures WebSocket channel prefixes (stream name = prefix + symbol).</summary>
    internal static class MexcFuturesConstants
    {
        public static class Channels
        {
            public const string Ticker = "ticker:";
        }
    }

    /// <summary>JSON property names read by the MEXC futures converters.</summary>
    internal static class MexcFuturesJsonProperty
    {
        public const string OrderIdName = "orderId";
    }

    /// <summary>MEXC futures REST paths (root-relative).</summary>
    internal static class AppConstants
    {
        /// <summary>Contract list, polled by the futures listing source.</summary>
        public const string MexcContractListApi = "/api/v1/contract/detail";
    }

    /// <summary>Spot exchangeInfo endpoint, polled by the spot listing source.</summary>
    internal static class MexcSpotExchangeInfoEndpoint
    {
        /// <summary>Status of a symbol that is online and trading.</summary>
        public const string TradingStatus = "1";

        public static string CreateExchangeInfoRelativeUrl() => "/api/v3/exchangeInfo";
    }

    /// <summary>Log templates of the MEXC futures listing source.</summary>
    internal static class AppLog
    {
        public const string L503008 = "MEXC futures listings: started, refresh every {Seconds} s";
        public const string L503009 = "MEXC futures listings: refresh failed";
        public const string L503010 = "MEXC futures listings: launch timer for {Key} already set";
        public const string L503011 = "MEXC futures listings: launch timer for {Key} set, fires in {Wait}";
        public const string L503012 = "MEXC futures listings: {Symbol} is live";
        public const string L503013 = "MEXC futures listings: contract list has no data";
    }

    /// <summary>User-facing texts of the MEXC spot order service.</summary>
    internal static class MexcOrderErrorMessages
    {
        public const string CredentialsNotAvailable = "MEXC API keys are not set";
        public const string CredentialsMarketMismatch = "MEXC API keys are not enabled for spot trading";
        public const string InstrumentMissing = "Instrument is not set";
        public const string QuantityInvalid = "Quantity must be greater than zero";
        public const string PriceRequired = "Price must be greater than zero";
        public const string SpotStopNotSupported = "MEXC spot does not support stop orders";
        public const string SpotExitOrderRejected = "MEXC spot does not support stop-loss or take-profit orders";
        public const string SpotStopPrefix = "MEXC spot: ";
        public const string SpotLimitNotModifiable = "MEXC spot cannot modify this order";
        public const string CancelMissingIdsPrefix = "Cannot cancel order ";
        public const string CancelMissingIdsSuffix = ": no exchange order id or client order id";

        // Exchange error texts: the raw message ("Rab") or its code ("Bottom") that maps to the text ("Map").
        public const string ApiInsufficientBalanceRab = "Insufficient position";
        public const string ApiInsufficientBalanceBottom = "30004";
        public const string MapInsufficientBalance = "Insufficient balance";
        public const string ApiInvalidSignatureRab = "Signature for this request is not valid";
        public const string ApiInvalidSignatureBottom = "700002";
        public const string MapInvalidSignature = "Invalid API signature: check the secret key";
        public const string ApiInvalidSymbolRab = "Invalid symbol";
        public const string ApiInvalidSymbolBottom = "10007";
        public const string MapInvalidSymbol = "Symbol is not supported";
        public const string ApiIpNotWhitelistRab = "not in the ip white list";
        public const string ApiIpNotWhitelistBottom = "700006";
        public const string MapIpNotWhitelisted = "This IP address is not whitelisted for the API key";
        public const string ApiOrderQuantityTooSmallRab = "order quantity error";
        public const string ApiOrderQuantityTooSmallBottom = "30002";
        public const string MapOrderQuantityTooSmall = "Order quantity is below the minimum";
        public const string ApiRecvWindowRab = "outside of the recvWindow";
        public const string ApiRecvWindowBottom = "700003";
        public const string MapRecvWindow = "Request time is outside the receive window: check the clock";
    }

    /// <summary>Log templates of the MEXC spot order service.</summary>
    internal static class MexcOrderLogMessages
    {
        public const string PlacingOrder = "[MEXC Spot] Placing order {Symbol} {Side} {Type} qty={Quantity} price={Price}";
        public const string OrderAccepted = "[MEXC Spot] Order accepted: {OrderId} ({RawOrderId}) {Symbol}";
        public const string OrderPlaceFailed = "[MEXC Spot] Order rejected: {Message}";
        public const string OrderPlaceError = "[MEXC Spot] Order placement failed";
        public const string CancelOrder = "[MEXC Spot] Cancelling order {Symbol} orderId={OrderId} clientOrderId={ClientOrderId}";
        public const string CancelAccepted = "[MEXC Spot] Order cancelled: {OrderId}";
        public const string CancelFailed = "[MEXC Spot] Cancel rejected: {Message}";
        public const string CancelError = "[MEXC Spot] Cancel failed";
    }
}

namespace TradeSystem.Services.Constants
{
    /// <summary>MEXC futures private REST paths (root-relative).</summary>
    internal static class ApiEndpoints
    {
        public const string MexcPrivateFuturesAccountAssets = "/api/v1/private/account/assets";
    }

    /// <summary>Fields of the MEXC futures response envelope {success, code, message, data}.</summary>
    internal static class ApiResponseFields
    {
        public const string MexcSuccess = "success";
        public const string MexcCode = "code";
        public const string MexcMessage = "message";
        public const string MexcData = "data";
    }

    /// <summary>Log templates and texts of the MEXC futures signed REST base.</summary>
    internal static class ErrorMessages
    {
        public const string MexcApiError = "MEXC {MarketType} API error: {StatusCode} - {Json}";
        public const string MexcContractApiError = "MEXC {MarketType} {Operation} failed: code {Code}, {Message}";
        public const string MexcJsonDeserializeNull = "MEXC {MarketType} {Operation}: data deserialized to null";
        public const string MexcResponseDeserializeNull = "MEXC {MarketType} {Operation}: response deserialized to null";
        public const string FailedToDeserializeResponseFrom = "Failed to deserialize response from ";
    }

    internal static class ErrorValues
    {
        public const string UnknownError = "Unknown error";
    }

    internal static class Symbols
    {
        /// <summary>Separator of the sorted query parameters in a MEXC futures signature.</summary>
        public const string MexcContractQueryParamSeparator = "&";
    }

    internal static class ExchangeNames
    {
        /// <summary>Market label of the MEXC futures services in logs and errors.</summary>
        public const string MexcMarketTypeFutures = "Futures";
    }
}
