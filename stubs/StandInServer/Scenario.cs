// Stand-in for the exchanges' REST/WebSocket servers and the personal-account (Strapi) server, used by tests and manual runs.
// The scenario is everything the stand-in answers: it holds no exchange logic and no data of its own.
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace StandInServer;

/// <summary>What the stand-in plays: HTTP routes and WebSocket routes. Written by a test or loaded from a JSON file.</summary>
public sealed class Scenario
{
    public List<HttpRoute> Http { get; set; } = new();
    public List<WsRoute> WebSockets { get; set; } = new();

    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static Scenario Parse(string json) => JsonSerializer.Deserialize<Scenario>(json, JsonOptions) ?? new Scenario();

    public static Scenario Load(string file) => Parse(File.ReadAllText(file));
}

/// <summary>
/// One HTTP answer. <see cref="Query"/>, when set (e.g. "symbol=BTCUSDT&amp;limit=5"), must be contained in the
/// request's query (every parameter present with that value, others ignored); when null the query is ignored.
/// </summary>
public sealed class HttpRoute
{
    public string Method { get; set; } = "GET";
    public string Path { get; set; } = "/";
    public string? Query { get; set; }
    /// <summary>When set, the request body must contain this text (routes POST bodies such as {"type":"..."}).</summary>
    public string? BodyContains { get; set; }
    public int Status { get; set; } = 200;
    public string Body { get; set; } = "";
    public string? ContentType { get; set; }
    /// <summary>Milliseconds to wait before the request is recorded and answered (a slow server).</summary>
    public int DelayMs { get; set; }
}

/// <summary>A WebSocket path the stand-in accepts, with its message rules and ping answers.</summary>
public sealed class WsRoute
{
    public string Path { get; set; } = "/";
    public List<WsRule> Rules { get; set; } = new();
    public List<PingRule> Pings { get; set; } = new();
}

/// <summary>
/// Sends <see cref="Frames"/> when a client text message equals <see cref="WhenEquals"/> or contains
/// <see cref="WhenContains"/>; with neither set, the frames are sent as soon as a client connects.
/// </summary>
public sealed class WsRule
{
    public string? WhenEquals { get; set; }
    public string? WhenContains { get; set; }
    public List<WsFrame> Frames { get; set; } = new();

    public bool OnConnect => WhenEquals is null && WhenContains is null;

    public bool Matches(string text) =>
        !OnConnect
        && (WhenEquals is null || text == WhenEquals)
        && (WhenContains is null || text.Contains(WhenContains, StringComparison.Ordinal));
}

/// <summary>A client text equal to <see cref="When"/> is answered with <see cref="Reply"/> (and no rule runs for it).</summary>
public sealed class PingRule
{
    public string When { get; set; } = "ping";
    public string Reply { get; set; } = "pong";
}

/// <summary>
/// One frame: <see cref="Text"/> as a text frame, <see cref="Base64"/> as a binary frame (gzip or protobuf payloads),
/// or <see cref="Text"/> with <see cref="Gzip"/> set as a binary frame holding the gzip of the text.
/// </summary>
public sealed class WsFrame
{
    public string? Text { get; set; }
    public string? Base64 { get; set; }
    public bool Gzip { get; set; }

    public static WsFrame OfText(string text) => new() { Text = text };

    public bool IsBinary => Base64 is not null || Gzip;

    public byte[] ToBytes()
    {
        if (Base64 is not null) return Convert.FromBase64String(Base64);
        var bytes = Encoding.UTF8.GetBytes(Text ?? "");
        if (!Gzip) return bytes;
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(bytes);
        return output.ToArray();
    }
}
