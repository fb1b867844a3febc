using System.Text.Json.Serialization;

namespace Bybit.Payloads;

/// <summary>
/// V5 reply of the order create, cancel and amend endpoints; all three carry the same result
/// (orderId and orderLinkId), so the three reply types share this shape.
/// </summary>
internal abstract class OrderResponseBase
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("retMsg")]
    public string? RetMsg { get; set; }

    [JsonPropertyName("result")]
    public OrderIdResult? Result { get; set; }
}

internal sealed class OrderIdResult
{
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("orderLinkId")]
    public string? OrderLinkId { get; set; }
}

internal sealed class OrderCreateResponse : OrderResponseBase
{
}

internal sealed class OrderCancelResponse : OrderResponseBase
{
}

internal sealed class OrderAmendResponse : OrderResponseBase
{
}

/// <summary>V5 reply of <c>GET /v5/order/realtime</c>: one page of orders.</summary>
internal sealed class OrderListResponse
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("retMsg")]
    public string? RetMsg { get; set; }

    [JsonPropertyName("result")]
    public OrderListResult? Result { get; set; }
}

internal sealed class OrderListResult
{
    [JsonPropertyName("list")]
    public List<OrderItem>? List { get; set; }

    [JsonPropertyName("nextPageCursor")]
    public string? NextPageCursor { get; set; }
}

/// <summary>V5 reply of <c>GET /v5/execution/list</c>: one page of executions.</summary>
internal sealed class BybitExecutionListResponse
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("retMsg")]
    public string? RetMsg { get; set; }

    [JsonPropertyName("result")]
    public BybitExecutionListResult? Result { get; set; }
}

internal sealed class BybitExecutionListResult
{
    [JsonPropertyName("list")]
    public List<BybitExecutionDto>? List { get; set; }

    [JsonPropertyName("nextPageCursor")]
    public string? NextPageCursor { get; set; }
}
