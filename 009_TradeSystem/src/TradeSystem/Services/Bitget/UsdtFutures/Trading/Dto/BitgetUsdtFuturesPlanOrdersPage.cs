/*
 * Pairs a deserialized plan-order list with the endId string from the same response. Either one
 * may be null.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

public sealed class BitgetUsdtFuturesPlanOrdersPage
{
    [JsonPropertyName("entrustedList")]
    public List<BitgetUsdtFuturesPlanOrderDto>? EntrustedList { get; set; }

    [JsonPropertyName("endId")]
    public string? EndId { get; set; }
}
