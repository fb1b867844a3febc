using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Okx.Rest;

/// <summary>
/// OKX REST v5 路径（相对路径，主机取自 HttpClient.BaseAddress）。
/// </summary>
public static class OkxRestEndpoints
{
    /// <summary>Public instrument list; takes ?instType=SPOT|SWAP.</summary>
    public const string Instruments = "/api/v5/public/instruments";
}

/// <summary>
/// OKX REST 响应信封 {code, msg, data}。
/// </summary>
public sealed class OkxResponse<T>
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("data")]
    public List<T>? Data { get; set; }
}

/// <summary>
/// 一条合约记录（/public/instruments），上新公告所需字段。
/// </summary>
public sealed class OkxInstrumentTickDto
{
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    [JsonPropertyName("baseCcy")]
    public string? BaseCcy { get; set; }

    [JsonPropertyName("quoteCcy")]
    public string? QuoteCcy { get; set; }

    [JsonPropertyName("settleCcy")]
    public string? SettleCcy { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>Listing time, Unix milliseconds as a string.</summary>
    [JsonPropertyName("listTime")]
    public string? ListTime { get; set; }
}
