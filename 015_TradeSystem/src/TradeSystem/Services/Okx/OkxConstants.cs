namespace TradeSystem.Services.Okx
{
    /// <summary>
    /// OKX 私有 WebSocket 常量（登录签名路径、心跳、频道键）。
    /// </summary>
    public static class OkxConstant
    {
        /// <summary>HTTP method signed in the WebSocket login.</summary>
        public const string METHOD = "GET";

        /// <summary>Request path signed in the WebSocket login.</summary>
        public const string LOGIN_END_POINT = "/users/self/verify";

        /// <summary>Placeholder written to the log in place of a signature.</summary>
        public const string HIDDEN_KEY = "***";

        /// <summary>Text reply of the server to the "ping" heartbeat.</summary>
        public const string PONG = "pong";

        /// <summary>Separator between channel and instId in a channel key ("orders:BTC-USDT-SWAP").</summary>
        public const char CHANNEL_KEY_SPLIT = ':';
    }

    /// <summary>
    /// OKX REST 常量：成功码、合约状态、市场标签。
    /// </summary>
    public static class OkxConstants
    {
        /// <summary>Code of a successful REST response.</summary>
        public const string SuccessCode = "0";

        /// <summary>Instrument state: trading.</summary>
        public const string InstrumentStateLive = "live";

        /// <summary>Instrument state: listed, not yet trading.</summary>
        public const string InstrumentStatePreOpen = "preopen";

        /// <summary>Instrument state: trading suspended.</summary>
        public const string InstrumentStateSuspended = "suspend";

        /// <summary>Log label of the perpetual-swap market.</summary>
        public const string MarketTypeSwapLabel = "SWAP";
    }

    /// <summary>
    /// OKX WebSocket v5 消息字段与操作。
    /// </summary>
    public static class OkxWebSocketConstants
    {
        public const string OpSubscribe = "subscribe";
        public const string OpUnsubscribe = "unsubscribe";
        public const string PingMessage = "ping";
        public const string PongMessage = "pong";
        public const string FieldEvent = "event";
        public const string FieldArg = "arg";
        public const string FieldChannel = "channel";
        public const string FieldInstId = "instId";
        public const string FieldData = "data";
        public const string FieldCode = "code";
    }

    /// <summary>
    /// Field names of OKX push payloads (bbo-tbt / books).
    /// </summary>
    public static class OkxWireField
    {
        public const string Data = "data";
        public const string AskPx = "asks";
        public const string BidPx = "bids";
        public const string Ts = "ts";
    }
}

namespace TradeSystem.Services.Okx.Common
{
    /// <summary>
    /// OKX candle row values.
    /// </summary>
    public static class OkxExchangeMarkets
    {
        /// <summary>The confirm flag (index 8 of a candle row) of a closed candle.</summary>
        public const string ChartConfirmFlagClosed = "1";
    }
}
