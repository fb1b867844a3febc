using System.Text.Json;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Aster.Common.Trading;

/// <summary>
/// <c>createOrder</c>·<c>queryOrder</c> 응답 본문 — ADR #18 §M-4.
/// <para>
/// 거래소 공통 필드만 담는다. Spot 본문의 <c>transactTime</c>·<c>isWorking</c>,
/// Futures 의 <c>cumQuote</c> 는 엔진이 쓰지 않으므로 의도적으로 생략한다.
/// </para>
/// </summary>
public sealed class AsterOrderResponse
{
    /// <summary>
    /// A missing field reads as zero or an empty string, not null. A zero OrderId therefore cannot
    /// be told apart from an absent one.
    /// </summary>
    public long OrderId { get; init; }
    public string ClientOrderId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;

    /// <summary>NEW|PARTIALLY_FILLED|FILLED|CANCELED|REJECTED|EXPIRED (창구 대문자 원형).</summary>
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Type and the other string fields are uppercased in Parse. This lets the exact-string checks
    /// below match replies that come back in any casing.
    /// </summary>
    public string Type { get; init; } = string.Empty;
    /// <summary>트리거 전 원래 주문 타입.</summary>
    public string OrigType { get; init; } = string.Empty;
    public string Side { get; init; } = string.Empty;
    public string TimeInForce { get; init; } = string.Empty;
    /// <summary>MARK_PRICE|CONTRACT_PRICE — Spot 은 빈 문자열.</summary>
    public string WorkingType { get; init; } = string.Empty;

    /// <summary>
    /// Price fields default to zero when absent. For a market order, a zero Price does not mean it
    /// filled at zero; use AvgPrice for the fill price.
    /// </summary>
    public decimal Price { get; init; }
    public decimal StopPrice { get; init; }
    public decimal OrigQty { get; init; }
    public decimal ExecutedQty { get; init; }
    /// <summary>체결 평균가 — 주문이 쓴 가격이 아니다.</summary>
    public decimal AvgPrice { get; init; }

    public bool ReduceOnly { get; init; }
    public bool ClosePosition { get; init; }

    /// <summary>
    /// Time and UpdateTime are raw numbers from the body, with no unit conversion applied.
    /// </summary>
    public long Time { get; init; }
    public long UpdateTime { get; init; }

    /// <summary>미체결 수량 = OrigQty - ExecutedQty (음수 방지).</summary>
    public decimal RemainingQty => Math.Max(0m, OrigQty - ExecutedQty);

    /// <summary>
    /// 조건부 주문 (STOP/TAKE_PROFIT 계열) — Type 의 접두사로 판별한다.
    /// </summary>
    public bool IsConditional =>
        Type.StartsWith("STOP", StringComparison.OrdinalIgnoreCase)
        || Type.StartsWith("TAKE_PROFIT", StringComparison.OrdinalIgnoreCase);

    /// <summary>열린 주문 여부 — NEW 또는 부분 체결.</summary>
    public bool IsOpen => Status is "NEW" or "PARTIALLY_FILLED";

    /// <summary>엔진 표준 상태.</summary>
    public OrderStatus MappedStatus => Status switch
    {
        "NEW" => OrderStatus.New,
        "PARTIALLY_FILLED" => OrderStatus.PartiallyFilled,
        "FILLED" => OrderStatus.Filled,
        "CANCELED" => OrderStatus.Canceled,
        "REJECTED" => OrderStatus.Rejected,
        "EXPIRED" => OrderStatus.Expired,
        _ => OrderStatus.New
    };

    /// <summary>주문 본문 JSON을 파싱한다.</summary>
    public static AsterOrderResponse Parse(JsonElement o) => new()
    {
        OrderId = AsterJson.ReadInt64(o, "orderId"),
        ClientOrderId = AsterJson.ReadString(o, "clientOrderId") ?? string.Empty,
        Symbol = AsterJson.ReadString(o, "symbol") ?? string.Empty,
        Status = (AsterJson.ReadString(o, "status") ?? string.Empty).ToUpperInvariant(),
        Type = (AsterJson.ReadString(o, "type") ?? string.Empty).ToUpperInvariant(),
        OrigType = (AsterJson.ReadString(o, "origType") ?? string.Empty).ToUpperInvariant(),
        Side = (AsterJson.ReadString(o, "side") ?? string.Empty).ToUpperInvariant(),
        TimeInForce = (AsterJson.ReadString(o, "timeInForce") ?? string.Empty).ToUpperInvariant(),
        WorkingType = (AsterJson.ReadString(o, "workingType") ?? string.Empty).ToUpperInvariant(),
        Price = AsterJson.ReadDecimal(o, "price"),
        StopPrice = AsterJson.ReadDecimal(o, "stopPrice"),
        OrigQty = AsterJson.ReadDecimal(o, "origQty"),
        ExecutedQty = AsterJson.ReadDecimal(o, "executedQty"),
        AvgPrice = AsterJson.ReadDecimal(o, "avgPrice"),
        ReduceOnly = AsterJson.ReadBool(o, "reduceOnly", false),
        ClosePosition = AsterJson.ReadBool(o, "closePosition", false),
        Time = AsterJson.ReadInt64(o, "time"),
        UpdateTime = AsterJson.ReadInt64(o, "updateTime"),
    };
}
