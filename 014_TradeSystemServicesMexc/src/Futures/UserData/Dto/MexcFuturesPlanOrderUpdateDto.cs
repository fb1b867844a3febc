/*
 * Holds one MEXC futures plan (trigger) order push as System.Text.Json binds it;
 * MexcFuturesPlanOrderUpdateMapper turns it into a stop-loss or take-profit order update.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.UserData.Dto;

/// <summary>
/// Deserialized from the inner <c>data</c> field of a MEXC futures push.plan.order message.
/// </summary>
public sealed class MexcFuturesPlanOrderUpdateDto
{
    /// <summary>
    /// Becomes the order id of the mapped update, rather than TriggeredOrderId.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    [JsonPropertyName("side")]
    public int Side { get; set; }

    /// <summary>
    /// Carried into the update's stop-price position.
    /// </summary>
    [JsonPropertyName("triggerPrice")]
    public decimal TriggerPrice { get; set; }

    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Counted in contracts and scaled by the contract size from the metadata cache.
    /// </summary>
    [JsonPropertyName("vol")]
    public decimal Volume { get; set; }

    [JsonPropertyName("openType")]
    public int OpenType { get; set; }

    [JsonPropertyName("triggerType")]
    public int TriggerType { get; set; }

    [JsonPropertyName("state")]
    public int State { get; set; }

    [JsonPropertyName("executeCycle")]
    public int ExecuteCycle { get; set; }

    [JsonPropertyName("trend")]
    public int Trend { get; set; }

    [JsonPropertyName("orderType")]
    public int OrderType { get; set; }

    [JsonPropertyName("orderId")]
    public string? TriggeredOrderId { get; set; }

    [JsonPropertyName("createTime")]
    public long CreateTime { get; set; }

    /// <summary>
    /// Used as the update timestamp only when positive; otherwise CreateTime is taken.
    /// </summary>
    [JsonPropertyName("updateTime")]
    public long UpdateTime { get; set; }
}
