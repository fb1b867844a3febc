namespace TradeSystem.Services.ExternalScreener
{
    /// <summary>
    /// 외부 스크리너 로컬 HTTP 프로토콜의 상수(호스트, 메서드, 경로, 헤더 이름).
    /// </summary>
    public static class ExternalScreenerConfig
    {
        /// <summary>루프백에만 바인딩한다.</summary>
        public const string Host = "127.0.0.1";

        /// <summary>핸드셰이크(폴링) 메서드와 경로: GET /</summary>
        public const string Method = "GET";
        public const string Path = "/";

        /// <summary>CORS 사전 요청 메서드. 이 메서드의 요청에는 경로와 무관하게 204로 답한다.</summary>
        public const string PushPath = "OPTIONS";

        /// <summary>종목 개시 메서드.</summary>
        public const string OpenMethod = "POST";

        /// <summary>경로 형식: POST /open/{exchangeId}/{market}/{symbol}. <see cref="OpenPath"/>의 접두어가 아니다.</summary>
        public const string RoutePrefix = "/open/";

        /// <summary>body 형식: POST /open (JSON body)</summary>
        public const string OpenPath = "/open";

        /// <summary>거래소가 지정되지 않은 요청을 표시하는 이름.</summary>
        public const string AnyExchange = "any";

        public const string AllowOrigin = "*";
        public const string ContentType = "application/json; charset=utf-8";

        /// <summary>요청/응답 헤더 이름.</summary>
        public static class Headers
        {
            public const string ConsecutiveFailureCount = "X-Consecutive-Failure-Count";
            public const string PreviousErrorMessage = "X-Previous-Error-Message";
            public const string PreviousErrorTime = "X-Previous-Error-Time";
            public const string ClientHost = "Host";
            public const string UserAgent = "User-Agent";
            public const string Origin = "Origin";
            public const string RequestTraceId = "X-Request-Trace-Id";
            public const string AccessControlAllowOrigin = "Access-Control-Allow-Origin";
            public const string AccessControlAllowMethods = "Access-Control-Allow-Methods";
            public const string AccessControlAllowPrivateNetwork = "Access-Control-Allow-Private-Network";
            public const string AccessControlAllowHeaders = "Access-Control-Allow-Headers";
            public const string AccessControlMaxAge = "Access-Control-Max-Age";
        }
    }

    /// <summary>
    /// 요청 해석 오류 문구.
    /// </summary>
    public static class ExternalScreenerProtocolErrors
    {
        public const string NoExchangeRoute = "개시 경로에 거래소 ID가 없습니다.";
        public const string NoMarket = "시장 구분(spot|futures)이 없거나 알 수 없습니다.";
        public const string NoSymbol = "종목코드(symbol)가 없습니다.";
        public const string InvalidJson = "body가 올바른 JSON 객체가 아닙니다.";
    }
}
