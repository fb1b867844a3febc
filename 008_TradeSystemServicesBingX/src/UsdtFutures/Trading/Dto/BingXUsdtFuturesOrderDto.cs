/*
 * DTOs for the data object of BingX perpetual swap order endpoints. BingXUsdtFuturesOrderEnvelope
 * holds either a nested BingXUsdtFuturesOrderResponseDto or the same identifying fields flat, so a
 * reader checks Order first and falls back to the top-level fields. The cancel-and-replace result
 * reuses the order DTO for its new order, and the open-orders data wraps a list of its own lighter
 * DTO. Ids accept JSON numbers or numeric strings. Price and quantity fields pass through
 * BingXFlexibleStringConverter and are kept as text for callers to parse.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.UsdtFutures.Trading.Dto;

/// <summary>
/// <c>data</c> ответов /openApi/swap/v2/trade/order (POST, DELETE, GET): ордер во вложенном <c>order</c>
/// либо те же поля на верхнем уровне.
/// </summary>
public sealed class BingXUsdtFuturesOrderEnvelope
{
    /// <summary>
    /// Non-null only when the response nests the order under "order". For flat responses it stays
    /// null, and the three fields below carry the id, client id and status.
    /// </summary>
    [JsonPropertyName("order")]
    public BingXUsdtFuturesOrderResponseDto? Order { get; set; }

    /// <summary>
    /// Nullable, so a flat response without an id leaves null rather than 0. AllowReadingFromString
    /// binds both 123 and "123".
    /// </summary>
    [JsonPropertyName("orderId")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long? OrderId { get; set; }

    [JsonPropertyName("clientOrderId")]
    public string? ClientOrderId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

/// <summary>
/// Ордер BingX Swap. Числа приходят строкой или числом и хранятся строкой (инвариантная культура при разборе).
/// Идентификатор клиента приходит как <c>clientOrderID</c> или <c>clientOrderId</c>.
/// </summary>
public sealed class BingXUsdtFuturesOrderResponseDto
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>
    /// Nullable like the envelope's id: an order object without orderId gives null, not 0.
    /// </summary>
    [JsonPropertyName("orderId")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long? OrderId { get; set; }

    /// <summary>
    /// The two spellings map to separate properties. After binding, at most one of ClientOrderId
    /// and ClientOrderIdAlt is normally filled, and a consumer has to check both.
    /// </summary>
    [JsonPropertyName("clientOrderID")]
    public string? ClientOrderId { get; set; }

    [JsonPropertyName("clientOrderId")]
    public string? ClientOrderIdAlt { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("positionSide")]
    public string? PositionSide { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Kept as text through BingXFlexibleStringConverter, so no binary floating-point conversion
    /// happens at deserialisation; callers parse it themselves.
    /// </summary>
    [JsonPropertyName("price")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? Price { get; set; }

    [JsonPropertyName("stopPrice")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? StopPrice { get; set; }

    [JsonPropertyName("origQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? OrigQty { get; set; }

    [JsonPropertyName("executedQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? ExecutedQty { get; set; }

    /// <summary>
    /// Held as text through the same converter as the numeric fields, not as a bool, so callers
    /// compare the string.
    /// </summary>
    [JsonPropertyName("reduceOnly")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? ReduceOnly { get; set; }
}

/// <summary>
/// <c>data</c> ответа /openApi/swap/v1/trade/cancelReplace: итоги отмены и замены и новый ордер.
/// </summary>
public sealed class BingXUsdtFuturesCancelReplaceResponseDto
{
    [JsonPropertyName("cancelResult")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? CancelResult { get; set; }

    /// <summary>
    /// Raw text consumed by IsReplaceSuccess. Null, a missing field or "true" counts as success;
    /// only "false", in any letter case (for example "False"), counts as failure.
    /// </summary>
    [JsonPropertyName("replaceResult")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? ReplaceResult { get; set; }

    /// <summary>Замена не удалась, только когда биржа прямо прислала <c>replaceResult=false</c>.</summary>
    [JsonIgnore]
    public bool IsReplaceSuccess => !string.Equals(ReplaceResult, "false", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("replaceMsg")]
    public string? ReplaceMsg { get; set; }

    [JsonPropertyName("newOrderResult")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? NewOrderResult { get; set; }

    /// <summary>
    /// Non-nullable: when newOrderId is absent, as it may be after a failed replace, the value is 0
    /// rather than null.
    /// </summary>
    [JsonPropertyName("newOrderId")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long NewOrderId { get; set; }

    /// <summary>
    /// Same DTO as the single-order endpoints, so both client-id spellings apply here too.
    /// </summary>
    [JsonPropertyName("newOrderResponse")]
    public BingXUsdtFuturesOrderResponseDto? NewOrderResponse { get; set; }
}

/// <summary><c>data</c> ответа /openApi/swap/v2/trade/openOrders.</summary>
public sealed class BingXUsdtFuturesOpenOrdersData
{
    /// <summary>
    /// Null when "orders" is missing or JSON null, which is distinct from an empty list; callers
    /// must handle both.
    /// </summary>
    [JsonPropertyName("orders")]
    public List<BingXUsdtFuturesOpenOrderDto>? Orders { get; set; }
}

/// <summary>Открытый ордер BingX Swap из /openApi/swap/v2/trade/openOrders.</summary>
public sealed class BingXUsdtFuturesOpenOrderDto
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>
    /// Unlike the order DTO, the id here is non-nullable: a missing orderId binds as 0.
    /// </summary>
    [JsonPropertyName("orderId")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long OrderId { get; set; }

    [JsonPropertyName("clientOrderId")]
    public string? ClientOrderId { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("price")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? Price { get; set; }

    [JsonPropertyName("stopPrice")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? StopPrice { get; set; }

    [JsonPropertyName("origQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? OrigQty { get; set; }

    [JsonPropertyName("executedQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? ExecutedQty { get; set; }

    /// <summary>
    /// Raw integer from the exchange, also accepted as a string; absent gives 0. No unit conversion
    /// happens here.
    /// </summary>
    [JsonPropertyName("time")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long Time { get; set; }
}
