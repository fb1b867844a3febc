using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.ExternalScreener;

namespace TradeSystem.Services.ExternalScreener
{
    /// <summary>
    /// 외부 스크리너의 요청을 받는 로컬 HTTP 리스너. 포트를 얻지 못하면 <see cref="PortRetry"/> 간격으로 다시 바인딩을 시도한다.
    /// </summary>
    public sealed class ExternalScreenerListener : IExternalScreenerListener, IDisposable
    {
        /// <summary>포트 획득 실패 시 재시도 간격</summary>
        private static readonly TimeSpan PortRetry = TimeSpan.FromSeconds(60);

        /// <summary>같은 경고의 로그 간격</summary>
        private static readonly TimeSpan LogThrottle = TimeSpan.FromSeconds(30);

        private readonly IExternalScreenerHandler _handler;
        private readonly ILogger<ExternalScreenerListener> _logger;
        private readonly string _version;
        private readonly object _sync = new object();

        /// <summary>마지막 폴링 경고 로그 시각. Tick 단위로, long.MinValue는 미경고를 의미한다.</summary>
        private readonly object _throttleSync = new object();
        private long _lastPollWarnTick =long.MinValue;
        private int _suppressedPollWarns;

        private CancellationTokenSource _runCts;
        private HttpListener _listener;
        private Task _runTask;
        private ExternalScreenerListenerStatus _status;
        private int? _boundPort;
        private int _nextRequestId;

        private sealed class RequestTrace
        {
           /// <summary>로그 교차 추적용 번호</summary>
            public required int Id { get; init; }

            /// <summary>폴링 경로의 개별 로그를 억제할지(스로틀링 중인 경우)</summary>
            public required bool Quiet { get; init; }

            /// <summary>처리 소요 시간 (Ms)</summary>
            public Stopwatch Stopwatch { get; } = Stopwatch.StartNew();
        }

        /// <summary>
        /// 상태가 변화할 때마다 호출된다. 발행은 백그라운드 스레드에서 들어간다
        /// </summary>
        public event Action<ExternalScreenerListenerStatus> StatusChanged;

        /// <summary>
        /// ExternalScreenerListener의 새 인스턴스를 초기화한다
        /// </summary>
        public ExternalScreenerListener(IExternalScreenerHandler handler, ILogger<ExternalScreenerListener> logger)
        {
            _handler = handler;
            _logger = logger;

            // 엔트리 어셈블리 버전(x.y.z)을 핸드셰이크 응답에 사용한다.
            _version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>
        /// 현재 리스너의 상태.
        /// </summary>
        public ExternalScreenerListenerStatus Status
        {
            get { lock (_sync) return _status; }
        }

        /// <summary>
        /// 현재 바인딩된 포트(<see cref="ExternalScreenerListenerStatus.Listening"/>일 때만 유효)
        /// </summary>
        public int? BoundPort
        {
            get { lock (_sync) return _boundPort; }
        }

        /// <summary>
        /// 바인딩/수신 루프를 백그라운드에서 시작한다.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                // A second Start while a run is active does nothing. After Stop clears _runCts,
                // Start can begin a new run.
                if(_runCts != null) return;
                _runCts= new CancellationTokenSource();
            }

            CancellationToken token = _runCts.Token;
            _runTask = Task.Run(() => RunAsync(token));
        }

        /// <summary>
        /// 루프를 멈추고 Http 리스너를 해방한다(Task의 완료는 기다리지 않음).
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource cancellation;
            HttpListener currentListener;
            lock (_sync)
            {
                cancellation = _runCts;
                currentListener = _listener;
                _runCts = null;
                _listener = null;
                // Clearing the port here makes BoundPort null as soon as Stop returns, even though
                // the background task may still be finishing.
                _boundPort = null;
            }

            if(cancellation == null) return;

            // Cancel before closing the listener, so that when GetContextAsync fails on Close the
            // exception filter below sees cancellation and treats it as a normal exit.
            cancellation.Cancel();

            try { currentListener?.Close(); }
            catch {/* 이미 닫힌 리스너는 무시한다 */}

            // The source is disposed after Cancel, and the running loop holds only the token.
            cancellation.Dispose();
            SetStatus(ExternalScreenerListenerStatus.Stopped);
            _logger.LogInformation("외부 스크리너 리스너 종료");
        }

        /// <summary>
        /// Dispose 구현. 리스너를 정지한다.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// 포트 바인딩과 수신을 취소될 때까지 반복한다. 바인딩에 실패하면 <see cref="PortRetry"/>만큼 기다린다.
        /// </summary>
        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                (HttpListener Listener, int Port)? bound = BindListener();
                if (bound == null)
                {
                    try
                    {
                        // Cancelling during the retry wait ends the loop without binding again.
                        await Task.Delay(PortRetry, token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    continue;
                }

                lock (_sync)
                {
                    // Stop may have run between BindListener and this lock. In that case close the
                    // fresh listener here, since nothing else would ever close it or free the
                    // port.
                    if (token.IsCancellationRequested)
                    {
                        bound.Value.Listener.Close();
                        return;
                    }
                    _listener = bound.Value.Listener;
                    _boundPort = bound.Value.Port;
                }

                SetStatus(ExternalScreenerListenerStatus.Listening);
                _logger.LogInformation("외부 스크리너 리스너 시작 http://{host}:{port}/ version={version} routes={routes}", ExternalScreenerConfig.Host, bound.Value.Port, _version, JsonCodec.OpenRouteExchangeList);

                // This returns only on cancellation or when the listener breaks. The outer loop
                // then clears the bound state and binds again unless cancelled.
                await MechanismListenAsync(bound.Value.Listener, token);

                lock (_sync)
                {
                    _listener = null;
                    _boundPort = null;
                }
            }
        }

        /// <summary>
        /// 고정 포트에 리스너를 한 번 바인딩한다. 실패하면 상태를 PortBusy로 두고 null을 반환한다.
        /// </summary>
        private (HttpListener Listener, int Port)? BindListener()
        {
            // The port is fixed, so a conflict is not solved by choosing another port but by
            // waiting PortRetry and binding again.
            int port = 18075;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{ExternalScreenerConfig.Host}:{port}/");

            try
            {
                listener.Start();
                return (listener, port);
            }
            catch (HttpListenerException exception) //포트 충돌 혹은 URL 예약 위반
            {
                try { listener.Close(); }
                catch {/* 无需处理 */}

                // Status is read before SetStatus, so only the first failure after another state
                // logs a warning. Repeats while already in PortBusy log at debug level, every 60 s.
                if(Status != ExternalScreenerListenerStatus.PortBusy)
                {
                    _logger.LogWarning("ExternalScreener listener failed to bind port {port} (code {code}); retry in {retry}s", port, exception.ErrorCode, (int)PortRetry.TotalSeconds );
                }
                else
                {
                    _logger.LogDebug("외부 스크리너 리스너 포트 {port} 바인딩 재시도 실패(대기 중)" ,port);
                }
                // PortBusy is set on every failure, but SetStatus raises StatusChanged only on the
                // transition.
                SetStatus(ExternalScreenerListenerStatus.PortBusy);
                return null;
            }
        }

        /// <summary>
        /// 요청을 받아 백그라운드에서 처리하도록 넘긴다.
        /// </summary>
        /// <param name="listener">수신할 리스너</param>
        /// <param name="token">중지 토큰</param>
        /// <remarks>GetContextAsync는 토큰을 받지 않으므로 종료 시에는 <see cref="HttpListener.Close"/>로 대기를 끝낸다.</remarks>
        private async Task MechanismListenAsync(HttpListener listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    break; //취소 중 listener.Close()로 끝난 경우 정상 종료
                }
                catch (Exception exception)
                {
                    //리스너가 예기치 않게 끊긴 경우: 닫고 다시 바인딩하도록 루프를 빠져나간다
                    _logger.LogWarning(exception, "외부 스크리너 HTTP 리스너 루프가 중단되었습니다. 다시 바인딩을 시도합니다.");
                    // An unexpected failure closes this listener and returns to RunAsync. If not
                    // cancelled, RunAsync binds again at once, with no PortRetry delay.
                    try { listener.Close(); }
                    catch {/* 无需处理 */}
                    break;
                }

                //처리는 다음 요청 수신을 막지 않도록 비동기로 진행한다.
                _ = Task.Run(() => HandleContextAsync(context));
            }
        }

        /// <summary>
        /// 한 요청을 처리하고, 예외가 나면 500 응답을 보낸다.
        /// </summary>
        /// <param name="context">요청 컨텍스트</param>
        private async Task HandleContextAsync(HttpListenerContext context)
        {
            RequestTrace trace = BeginRequest(context.Request);
            try
            {
                await DispatchAsync(context, trace);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "[HTTP #{id}] 요청 처리 중 오류 {method} {path}", trace.Id, context.Request.HttpMethod, context.Request.RawUrl);
                // If the response was already closed before the exception, this write fails and
                // SetJsonResponse falls back to Abort.
                SetJsonResponse(context.Response, 500, JsonCodec.Error("서버 내부 오류가 발생했습니다."), trace);
            }
        }

        /// <summary>
        /// 요청 수신 로그를 출력하고 추적 정보(<see cref="RequestTrace"/>)를 만든다.
        /// 폴링 요청은 스로틀 구간 안에서는 개별 로그를 출력하지 않는다.
        /// </summary>
        /// <param name="request">The request parameter</param>
        /// <returns>The result of the operation</returns>
        private RequestTrace BeginRequest(HttpListenerRequest request)
        {
            // Interlocked is needed because requests are handled concurrently on pool threads.
            int id = Interlocked.Increment(ref _nextRequestId);
            string path = request.Url?.AbsolutePath ?? string.Empty;

            bool isPoll = string.Equals(request.HttpMethod, ExternalScreenerConfig.Method, StringComparison.OrdinalIgnoreCase) && string.Equals(path, ExternalScreenerConfig.Path, StringComparison.OrdinalIgnoreCase);
            int suppressed = 0;
            // Only handshake polls are throttled. A poll inside the window gets a quiet trace, so
            // its normal response is not logged, though write errors and handler exceptions still
            // are.
            if (isPoll && !TryConsumePollWarnWindow(out suppressed))
            {
                // The quiet trace still gets a fresh id, so ids keep rising across suppressed
                // polls.
                return new RequestTrace { Id= id, Quiet = true };
            }

            string recoveredHint = string.Empty;
            // For this same method, the failure headers sent by the client are logged. A missing
            // header shows as "-".
            if (string.Equals(request.HttpMethod, ExternalScreenerConfig.PushPath, StringComparison.OrdinalIgnoreCase))
            {
                recoveredHint = $"consecutiveFailureCount={GetHeader(request, ExternalScreenerConfig.Headers.ConsecutiveFailureCount)}, " + $"previousErrorMessage={GetHeader(request, ExternalScreenerConfig.Headers.PreviousErrorMessage)}, " + $"previousErrorTime={GetHeader(request, ExternalScreenerConfig.Headers.PreviousErrorTime)}";
            }
            else if (isPoll && suppressed > 0)
            {
                recoveredHint = $"폴링 스로틀: 이전 {suppressed}회 폴링 로그를 {(int)LogThrottle.TotalSeconds}초 동안 생략";
            }

            _logger.LogInformation("[HTTP #{id}] 요청 수신 {method} {path} client={host} ua={ua} origin={origin} traceId={trace} {hint}", id, request.HttpMethod, request.RawUrl, GetHeader(request, ExternalScreenerConfig.Headers.ClientHost), GetHeader(request, ExternalScreenerConfig.Headers.UserAgent), GetHeader(request, ExternalScreenerConfig.Headers.Origin), GetHeader(request, ExternalScreenerConfig.Headers.RequestTraceId), recoveredHint);
            return new RequestTrace { Id = id, Quiet = false };
        }

        /// <summary>
        /// 헤더를 읽어낸다.
        /// </summary>
        private static string GetHeader(HttpListenerRequest request, string name)
        {
            var value = request.Headers[name];
            // A missing or empty header becomes "-", so log fields are never blank.
            return string.IsNullOrEmpty(value) ? "-" : value;
        }

        /// <summary>
        /// 폴링 로그의 출력 창을 소비한다.
        /// </summary>
        /// <remarks>
        /// - 마지막 출력이 <see cref="LogThrottle"/>보다 이전이면 그동안 억제된 횟수를 <paramref name="suppressed"/>로 돌려주고 TRUE를 반환한다.
        /// - 그 외에는 억제 횟수만 세고 FALSE를 반환한다. <paramref name="suppressed"/>는 0이다.
        /// </remarks>
        private bool TryConsumePollWarnWindow(out int suppressed)
        {
            lock (_throttleSync)
            {
                long now = Environment.TickCount64;
                // The MinValue check must come first. It marks "never logged", so the first poll
                // always logs, and it skips the subtraction that would overflow against MinValue.
                // With the 30000 ms window, a poll 10 s after the last logged one is counted and
                // stays quiet, and one 31 s after it is logged.
                if (_lastPollWarnTick!= long.MinValue && now - _lastPollWarnTick< (long)LogThrottle.TotalMilliseconds)
                {
                    _suppressedPollWarns++;
                    suppressed = 0;
                    return false;
                }

                // Hand the accumulated count to this logged poll and reset it, so each summary
                // reports only the polls skipped since the previous logged one.
                suppressed  = _suppressedPollWarns;
                _suppressedPollWarns = 0;
                _lastPollWarnTick = now;
                return true;
            }
        }

        /// <summary>
        /// 경로별로 요청을 배분하고, 응답이 설정될 때까지 기다린다.
        /// </summary>
        /// <param name = "context">context (PARAMETER)</param>
        /// <param name = "trace">trace (PARAMETER)</param>
        private async Task DispatchAsync(HttpListenerContext context, RequestTrace trace)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string path = request.Url?.AbsolutePath ?? string.Empty;

            // A request whose method equals PushPath gets CORS headers and an empty 204, before
            // any path check.
            if (string.Equals(request.HttpMethod, ExternalScreenerConfig.PushPath, StringComparison.OrdinalIgnoreCase))
            {
                SetCorsHeaders(response);
                response.StatusCode = 204;
                response.Close();
                _logger.LogInformation("[HTTP #{id}] 응답 204 ({ms}ms)", trace.Id, trace.Stopwatch.ElapsedMilliseconds );
                return;
            }

            if (string.Equals(request.HttpMethod, ExternalScreenerConfig.Method, StringComparison.OrdinalIgnoreCase) && string.Equals(path, ExternalScreenerConfig.Path, StringComparison.OrdinalIgnoreCase))
            {
                SetJsonResponse(response, 200, JsonCodec.Handshake(_version), trace);
            }
            else if (string.Equals(request.HttpMethod, ExternalScreenerConfig.OpenMethod, StringComparison.OrdinalIgnoreCase) && path.StartsWith(ExternalScreenerConfig.RoutePrefix, StringComparison.OrdinalIgnoreCase))
            {
                await HandleOpenRouteAsync(context, path, trace);
            }
            else if (string.Equals(request.HttpMethod, ExternalScreenerConfig.OpenMethod, StringComparison.OrdinalIgnoreCase) && string.Equals(path, ExternalScreenerConfig.OpenPath, StringComparison.OrdinalIgnoreCase))
            {
                await HandleOpenBodyAsync(context, trace);
            }
            else
            {
                SetJsonResponse(response, 404, JsonCodec.Error("지원하지 않는 경로입니다."), trace, "지원 경로: GET /, POST /open, POST /open?exchangeId=&market=");
            }
        }

        /// <summary>
        /// 경로에 거래소ID와 시장구분을 담은 종목 개시 요청을 취급한다.
        /// </summary>
        /// <param name = "context">context (PARAMETER)</param>
        /// <param name="path">요청 경로</param>
        /// <param name = "trace">trace (PARAMETER)</param>
        private async Task HandleOpenRouteAsync(HttpListenerContext context, string path, RequestTrace trace)
        {
            HttpListenerResponse response = context.Response;

            if (!JsonCodec.TryParseOpenRouteRequest(path, out ExternalScreenerOpenRequest open, out string parseError))
            {
                // Only the missing exchange route gets the list of valid routes in the hint. Other
                // parse errors get the query-string form.
                string hint = parseError == ExternalScreenerProtocolErrors.NoExchangeRoute
                    ? "경로 검토: 개시 경로에 거래소 ID와 시장 구분을 지정해 주세요. 사용 가능한 경로: " + JsonCodec.OpenRouteExchangeList
                    : "경로: POST /open?exchangeId=&market=&isFocus=";
                SetJsonResponse(response, 400, JsonCodec.Error(parseError), trace, hint);
                return;
            }

            _logger.LogInformation("[HTTP #{id}] 외부 종목 개시 요청(경로). 거래소={exchange} ({market}), 종목={symbol}", trace.Id, open.ExchangeId, open.MarketType.ToString(), open.Symbol);

            ExternalScreenerOutcome outcome = await _handler.OpenAsync(open);
            switch (outcome)
            {
                case ExternalScreenerOutcome.Opened:
                    SetJsonResponse(response, 200, JsonCodec.Success(), trace);
                    break;
                case ExternalScreenerOutcome.InstrumentNotFound:
                    // In the route form, InstrumentNotFound answers 404, while the body form answers 400 for
                    // the same outcome.
                    SetJsonResponse(response, 404, JsonCodec.Error("요청한 종목을 찾지 못했습니다."), trace, $"종목={open.Symbol}, 거래소={open.ExchangeId}/{open.MarketType} 조합을 확인해 주세요.");
                    break;
                default:
                    // Any outcome other than Opened or InstrumentNotFound, including values added later,
                    // answers 503.
                    SetJsonResponse(response, 503, JsonCodec.Error("지금은 요청을 처리할 수 없습니다. 응용 프로그램 상태를 확인해 주세요."), trace, "앱 로그인/연결/모드(주문 전용 vs 하이브리드) 확인, 또는 앱 종료 중인지 확인.");
                    break;
            }
        }

        /// <summary>
        /// body에 종목 정보를 담은 종목 개시 요청을 취급한다.
        /// </summary>
        /// <param name = "context">context (PARAMETER)</param>
        /// <param name = "trace">trace (PARAMETER)</param>
        private async Task HandleOpenBodyAsync(HttpListenerContext context, RequestTrace trace)
        {
            HttpListenerResponse response = context.Response;

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }

            if (!JsonCodec.TryParseOpenRequest(body, out ExternalScreenerOpenRequest open, out string parseError, out string notice))
            {
                SetJsonResponse(response, 400, JsonCodec.Error(parseError), trace, $"수신 body={Truncate(body)}");
                return;
            }

            // A body request may omit the exchange, and null is logged as unspecified.
            _logger.LogInformation("[HTTP #{id}] 외부 종목 개시 요청. 거래소={exchange} ({market}), 종목={symbol}{notice}", trace.Id, open.ExchangeId ?? "(경로 미지정)", open.MarketType.ToString(), open.Symbol, string.IsNullOrEmpty(notice) ? string.Empty : " (" + notice + ")");

            ExternalScreenerOutcome outcome = await _handler.OpenAsync(open);
            switch (outcome)
            {
                case ExternalScreenerOutcome.Opened:
                    SetJsonResponse(response, 200, JsonCodec.Success(), trace);
                    break;
                case ExternalScreenerOutcome.InstrumentNotFound:
                    // A missing exchange is reported as AnyExchange in the error text.
                    SetJsonResponse(response, 400, JsonCodec.Error($"종목 {open.Symbol}을(를) 열지 못했습니다. 거래소={open.ExchangeId ?? ExternalScreenerConfig.AnyExchange}/{open.MarketType}"), trace, "거래소・시장 구분・종목코드 조합이 틀렸을 수 있음.");
                    break;
                default:
                    SetJsonResponse(response, 503, JsonCodec.Error("지금은 요청을 처리할 수 없습니다. 응용 프로그램 상태를 확인해 주세요."), trace, "앱 로그인/연결/모드(주문 전용 vs 하이브리드) 확인, 또는 앱 종료 중인지 확인.");
                    break;
            }
        }

        /// <summary>
        /// 수신 문자열을 잘라 로그(프라이버시＋가독성)에 남긴다.
        /// </summary>
        private static string Truncate(string value)
        {
            // A 450-character body is logged as its first 300 characters plus "…". Shorter bodies
            // are logged unchanged.
            if (value.Length > 300) return value.Substring(0, 300) + "…";
            return value;
        }

        /// <summary>
        /// CORS 응답 헤더를 설정한다.
        /// </summary>
        private static void SetCorsHeaders(HttpListenerResponse response)
        {
            response.Headers[ExternalScreenerConfig.Headers.AccessControlAllowOrigin] = ExternalScreenerConfig.AllowOrigin;
            response.Headers[ExternalScreenerConfig.Headers.AccessControlAllowMethods] = $"{ExternalScreenerConfig.Method}, {ExternalScreenerConfig.OpenMethod}, {ExternalScreenerConfig.PushPath}";
            // This header answers the private-network preflight that browsers send before a public
            // page can reach a local address.
            response.Headers[ExternalScreenerConfig.Headers.AccessControlAllowPrivateNetwork] = "true";
            response.Headers[ExternalScreenerConfig.Headers.AccessControlAllowHeaders] = "Content-Type";
            // Browsers may cache the preflight result for 600 seconds.
            response.Headers[ExternalScreenerConfig.Headers.AccessControlMaxAge] = "600";
        }

        /// <summary>
        /// JSON 응답을 쓰고 Close한다.
        /// </summary>
        /// <param name="response">The response parameter</param>
        /// <param name="statusCode">상태 코드</param>
        /// <param name="json">json (PARAMETER)</param>
        /// <param name="trace">trace (PARAMETER)</param>
        /// <param name="note">note (PARAMETER)</param>
        private void SetJsonResponse(HttpListenerResponse response, int statusCode, string json, RequestTrace trace, string note = null)
        {
            try
            {
                // Encode first so ContentLength64 matches the exact UTF-8 byte count. It must be
                // set before anything is written to OutputStream.
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                SetCorsHeaders(response);
                response.StatusCode = statusCode;
                response.ContentType = ExternalScreenerConfig.ContentType;
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write( buffer, 0, buffer.Length);
                response.Close();

                if(!trace.Quiet)
                {
                    // Status codes below 400 log at Information level and the rest at Warning, so
                    // failed opens stand out.
                    _logger.Log(statusCode < 400 ? LogLevel.Information : LogLevel.Warning, "[HTTP #{id}] 응답 {status} body={body} ({ms}ms){note}", trace.Id, statusCode, json, trace.Stopwatch.ElapsedMilliseconds, string.IsNullOrEmpty(note) ? string.Empty : " | 참고: " +note);
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning("[HTTP #{id}] 응답 쓰기 중 오류 status={status}: {error}", trace.Id, statusCode, exception.Message );
                // Abort drops the connection when the response can no longer be written or closed
                // normally.
                try { response.Abort(); }
                catch {/* 无需处理 */}
            }
        }

        /// <summary>
        /// 현재 상태를 갱신하고 변화가 있었을 때만 <see cref="StatusChanged"/>를 발행한다(바인딩 실패가 지속되어도 통지의 범람을 막는다).
        /// </summary>
        private void SetStatus(ExternalScreenerListenerStatus status)
        {
            lock (_sync)
            {
                // Same-state updates return early, so repeated PortBusy or Listening calls do not
                // re-raise the event.
                if(_status == status) return;
                _status = status;
            }


            // The delegate is copied to a local and invoked outside the lock, so subscriber code
            // never runs while _sync is held.
            Action<ExternalScreenerListenerStatus> handler =StatusChanged;
            handler?.Invoke(status);
        }
    }
}
