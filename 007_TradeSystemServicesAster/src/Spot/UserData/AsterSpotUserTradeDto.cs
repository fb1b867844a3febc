/*
 * Describes one row of the spot user trades REST response, bound by System.Text.Json through the
 * JSON property names. Amounts stay as strings defaulting to "0" and are parsed to decimal later
 * by the mapper.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Aster.Spot.UserData;

internal sealed class AsterSpotUserTradeDto
{
    [JsonPropertyName("symbol")] public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("id")] public long Id { get; set; }

    [JsonPropertyName("orderId")] public long OrderId { get; set; }

    [JsonPropertyName("price")] public string Price { get; set; } = "0";

    [JsonPropertyName("qty")] public string Quantity { get; set; } = "0";

    [JsonPropertyName("quoteQty")] public string QuoteQty { get; set; } = "0";

    [JsonPropertyName("commission")] public string Commission { get; set; } = "0";

    [JsonPropertyName("commissionAsset")] public string CommissionAsset { get; set; } = string.Empty;

    /// <summary>
    /// Nullable because rows may lack a side. The mapper substitutes an empty string and also
    /// passes Buyer so the side can still be determined.
    /// </summary>
    [JsonPropertyName("side")] public string? Side { get; set; }

    [JsonPropertyName("time")] public long Time { get; set; }

    [JsonPropertyName("maker")] public bool Maker { get; set; }

    [JsonPropertyName("buyer")] public bool Buyer { get; set; }
}
