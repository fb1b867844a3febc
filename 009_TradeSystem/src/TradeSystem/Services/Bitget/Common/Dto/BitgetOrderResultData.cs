using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Common.Dto;

/// <summary>The <c>data</c> of an order place, cancel or modify reply: the order's ids.</summary>
public sealed class BitgetOrderResultData
{
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }
}
