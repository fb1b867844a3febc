// Stand-in for the exchanges' REST/WebSocket servers and the personal-account (Strapi) server, used by tests and manual runs.
// A loopback HTTP and WebSocket server that answers from a Scenario and records everything it receives.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Web;

namespace StandInServer;

/// <summary>An HTTP request (or WebSocket upgrade, status 101) the stand-in received.</summary>
public sealed record RecordedRequest(
    string Method, string Path, string Query, IReadOnlyDictionary<string, string> Headers, string Body, int Status);

/// <summary>A message a WebSocket client sent; a binary message is recorded as base64 with <see cref="Binary"/> set.</summary>
public sealed record RecordedMessage(string Path, string Text, bool Binary);

/// <summary>The stand-in server. Runs in-process (tests) or from Program (manual runs), on 127.0.0.1 only.</summary>
public sealed class LoopbackServer : IAsyncDisposable, IDisposable
{
    private readonly object _gate = new();
    private readonly List<HttpRoute> _http = new();
    private readonly List<WsRoute> _ws = new();
    private readonly List<RecordedRequest> _requests = new();
    private readonly List<RecordedMessage> _messages = new();
    private readonly ConcurrentDictionary<WsClient, string> _clients = new();
    private readonly int _requestedPort;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <param name="scenario">Routes to start with (more can be added at run time).</param>
    /// <param name="port">Port to bind on 127.0.0.1; 0 picks a free one.</param>
    public LoopbackServer(Scenario? scenario = null, int port = 0)
    {
        _requestedPort = port;
        if (scenario is null) return;
        _http.AddRange(scenario.Http);
        _ws.AddRange(scenario.WebSockets);
    }

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string WsBaseUrl => $"ws://127.0.0.1:{Port}";

    /// <summary>Optional line log of what is received (the program points it at the console).</summary>
    public Action<string>? Log { get; set; }

    public IReadOnlyList<RecordedRequest> Requests { get { lock (_gate) return _requests.ToArray(); } }
    public IReadOnlyList<RecordedMessage> Messages { get { lock (_gate) return _messages.ToArray(); } }

    public LoopbackServer Start()
    {
        if (_listener is not null) throw new InvalidOperationException("The stand-in is already started.");
        for (var attempt = 1; ; attempt++)
        {
            var port = _requestedPort != 0 ? _requestedPort : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                _listener = listener;
                Port = port;
                break;
            }
            catch (Exception e) when (_requestedPort == 0 && attempt < 5 && e is HttpListenerException or SocketException)
            {
                listener.Close(); // the free port was taken meanwhile: pick another
            }
        }
        _cts = new CancellationTokenSource();
        _acceptLoop = AcceptLoopAsync(_listener, _cts.Token);
        return this;
    }

    public async Task StopAsync()
    {
        var listener = _listener;
        if (listener is null) return;
        _listener = null;
        _cts!.Cancel();
        foreach (var client in _clients.Keys) client.Socket.Abort();
        listener.Close();
        try { await _acceptLoop!; } catch (Exception) { /* stopping */ }
        _cts.Dispose();
    }

    public void Stop() => StopAsync().GetAwaiter().GetResult();
    public ValueTask DisposeAsync() => new(StopAsync());
    public void Dispose() => Stop();

    public void AddHttpRoute(HttpRoute route) { lock (_gate) _http.Add(route); }

    public void AddHttpRoute(string method, string path, string body, int status = 200, string? query = null) =>
        AddHttpRoute(new HttpRoute { Method = method, Path = path, Body = body, Status = status, Query = query });

    /// <summary>Accepts WebSocket clients on <paramref name="path"/> (adds the route if it is new) and adds a rule to it.</summary>
    public void AddWebSocketRule(string path, WsRule? rule = null)
    {
        lock (_gate)
        {
            var route = _ws.FirstOrDefault(r => SamePath(r.Path, path));
            if (route is null) _ws.Add(route = new WsRoute { Path = path });
            if (rule is not null) route.Rules.Add(rule);
        }
    }

    public void AddWebSocketRule(string path, string whenContains, params string[] replies) =>
        AddWebSocketRule(path, new WsRule { WhenContains = whenContains, Frames = replies.Select(WsFrame.OfText).ToList() });

    public void AddPing(string path, string when, string reply)
    {
        AddWebSocketRule(path);
        lock (_gate) _ws.First(r => SamePath(r.Path, path)).Pings.Add(new PingRule { When = when, Reply = reply });
    }

    /// <summary>Pushes a text frame to every client connected on <paramref name="path"/>; returns how many got it.</summary>
    public Task<int> SendAsync(string path, string text) =>
        BroadcastAsync(path, Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);

    /// <summary>Pushes a binary frame (e.g. gzip or protobuf bytes) to every client on <paramref name="path"/>.</summary>
    public Task<int> SendBinaryAsync(string path, byte[] data) =>
        BroadcastAsync(path, data, WebSocketMessageType.Binary);

    public int ClientCount(string path) => _clients.Values.Count(p => SamePath(p, path));

    /// <summary>Closes every client connected on <paramref name="path"/> from the server's side (a close frame).</summary>
    public Task CloseClientsAsync(string path) => Task.WhenAll(_clients.Where(c => SamePath(c.Value, path))
        .Select(c => c.Key.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)));

    public Task WaitForClientAsync(string path, TimeSpan timeout) =>
        WaitUntilAsync(() => ClientCount(path) > 0, timeout, $"a WebSocket client on {path}");

    public async Task<RecordedMessage> WaitForMessageAsync(Func<RecordedMessage, bool> match, TimeSpan timeout)
    {
        RecordedMessage? found = null;
        await WaitUntilAsync(() => (found = Messages.FirstOrDefault(match)) is not null, timeout, "a matching WebSocket message");
        return found!;
    }

    public void ClearRecords()
    {
        lock (_gate) { _requests.Clear(); _messages.Clear(); }
    }

    private static async Task WaitUntilAsync(Func<bool> condition, TimeSpan timeout, string what)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"The stand-in did not see {what} within {timeout}.");
            await Task.Delay(20);
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (ct.IsCancellationRequested || !listener.IsListening) { break; }
            catch (Exception e) { Log?.Invoke($"accept failed: {e.Message}"); continue; }
            _ = Task.Run(() => HandleAsync(context, ct), CancellationToken.None);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            var query = request.Url.Query.TrimStart('?');
            var headers = request.Headers.AllKeys.OfType<string>()
                .ToDictionary(k => k, k => request.Headers[k] ?? "", StringComparer.OrdinalIgnoreCase);
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync(ct);

            var wsRoute = request.IsWebSocketRequest ? FindWebSocketRoute(path) : null;
            if (wsRoute is not null)
            {
                Record(new RecordedRequest(request.HttpMethod, path, query, headers, body, 101));
                await RunWebSocketAsync(context, path, wsRoute, ct);
                return;
            }

            // A route is chosen only by method, path, query and body text. No API key, signature
            // or timestamp is checked, and no rate limit applies, unlike the exchanges, which
            // reject unsigned or badly signed private requests. Any such rejection here is a
            // scripted reply.
            var route = FindHttpRoute(request.HttpMethod, path, request.QueryString, body);
            if (route is { DelayMs: > 0 }) await Task.Delay(route.DelayMs, ct);
            var status = route?.Status ?? 404;
            Record(new RecordedRequest(request.HttpMethod, path, query, headers, body, status));
            var bytes = Encoding.UTF8.GetBytes(route?.Body ?? "{}");
            response.StatusCode = status;
            response.ContentType = route?.ContentType ?? "application/json";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, ct);
            response.Close();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!ct.IsCancellationRequested) Log?.Invoke($"request failed: {e.Message}");
            try { response.Abort(); } catch (Exception) { /* already gone */ }
        }
    }

    private async Task RunWebSocketAsync(HttpListenerContext context, string path, WsRoute route, CancellationToken ct)
    {
        var socket = (await context.AcceptWebSocketAsync(subProtocol: null)).WebSocket;
        var client = new WsClient(socket);
        _clients[client] = path;
        try
        {
            foreach (var rule in RulesOf(route).Where(r => r.OnConnect)) await SendFramesAsync(client, rule);

            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                var data = message.ToArray();
                message.SetLength(0);
                var binary = result.MessageType == WebSocketMessageType.Binary;
                var text = binary ? Convert.ToBase64String(data) : Encoding.UTF8.GetString(data);
                Record(new RecordedMessage(path, text, binary));
                if (binary) continue;

                PingRule? ping;
                lock (_gate) ping = route.Pings.FirstOrDefault(p => p.When == text);
                if (ping is not null)
                {
                    await client.SendAsync(Encoding.UTF8.GetBytes(ping.Reply), WebSocketMessageType.Text);
                    continue;
                }
                foreach (var rule in RulesOf(route).Where(r => r.Matches(text))) await SendFramesAsync(client, rule);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested || socket.State != WebSocketState.Open)
        {
            // the client went away or the stand-in is stopping
        }
        finally
        {
            _clients.TryRemove(client, out _);
            socket.Dispose();
        }
    }

    private WsRule[] RulesOf(WsRoute route) { lock (_gate) return route.Rules.ToArray(); }

    private static async Task SendFramesAsync(WsClient client, WsRule rule)
    {
        foreach (var frame in rule.Frames)
            await client.SendAsync(frame.ToBytes(), frame.IsBinary ? WebSocketMessageType.Binary : WebSocketMessageType.Text);
    }

    private async Task<int> BroadcastAsync(string path, byte[] data, WebSocketMessageType type)
    {
        var targets = _clients.Where(c => SamePath(c.Value, path)).Select(c => c.Key).ToList();
        var sent = 0;
        foreach (var client in targets)
        {
            try { await client.SendAsync(data, type); sent++; }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { /* client went away */ }
        }
        return sent;
    }

    private HttpRoute? FindHttpRoute(string method, string path, System.Collections.Specialized.NameValueCollection query, string body)
    {
        lock (_gate)
        {
            return _http.FirstOrDefault(r =>
                string.Equals(r.Method, method, StringComparison.OrdinalIgnoreCase)
                && SamePath(r.Path, path)
                && QueryMatches(r.Query, query)
                && (r.BodyContains is null || body.Contains(r.BodyContains, StringComparison.Ordinal)));
        }
    }

    private WsRoute? FindWebSocketRoute(string path)
    {
        lock (_gate) return _ws.FirstOrDefault(r => SamePath(r.Path, path));
    }

    private static bool QueryMatches(string? wanted, System.Collections.Specialized.NameValueCollection actual)
    {
        if (string.IsNullOrEmpty(wanted)) return true;
        var expected = HttpUtility.ParseQueryString(wanted.TrimStart('?'));
        return expected.AllKeys.All(key => key is not null && actual[key] == expected[key]);
    }

    private static bool SamePath(string a, string b) => string.Equals(Trim(a), Trim(b), StringComparison.Ordinal);

    private static string Trim(string path) => path.Length > 1 ? path.TrimEnd('/') : path;

    private void Record(RecordedRequest request)
    {
        lock (_gate) _requests.Add(request);
        Log?.Invoke($"{request.Method} {request.Path}{(request.Query.Length > 0 ? "?" + request.Query : "")} -> {request.Status}");
    }

    private void Record(RecordedMessage message)
    {
        lock (_gate) _messages.Add(message);
        Log?.Invoke($"ws {message.Path} <- {message.Text}");
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class WsClient(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public WebSocket Socket { get; } = socket;

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _sendLock.WaitAsync();
            try { await Socket.SendAsync(data, type, endOfMessage: true, CancellationToken.None); }
            finally { _sendLock.Release(); }
        }
    }
}
