/*
 * Payload of the spot myTrades response: a fills list of trade rows that
 * BingXSpotUserTrade.FromDto turns into core trades.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.Spot.UserData.Dto
{
    public sealed class BingXSpotFillsData
    {
        [JsonPropertyName("fills")]
        public List<BingXSpotFillDto> Fills { get; set; }
    }

    public sealed class BingXSpotFillDto
    {
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; }

        /// <summary>
        /// Fields marked AllowReadingFromString accept both 123 and "123".
        /// </summary>
        [JsonPropertyName("id")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public long Id { get; set; }

        [JsonPropertyName("orderId")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public long OrderId { get; set; }

        /// <summary>
        /// Price and quantity stay as text and are parsed into decimals later, with 0 for
        /// unparseable values.
        /// </summary>
        [JsonPropertyName("price")]
        public string Price { get; set; }

        [JsonPropertyName("qty")]
        public string Qty { get; set; }

        [JsonPropertyName("quoteQty")]
        public string QuoteQty { get; set; }

        /// <summary>
        /// Commission is read directly as a decimal and may be negative; FromDto stores its
        /// absolute value.
        /// </summary>
        [JsonPropertyName("commission")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public decimal Commission { get; set; }

        [JsonPropertyName("commissionAsset")]
        public string CommissionAsset { get; set; }

        [JsonPropertyName("time")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public long Time { get; set; }

        /// <summary>
        /// IsBuyer alone decides the side: true gives Buy, false gives Sell.
        /// </summary>
        [JsonPropertyName("isBuyer")]
        public bool IsBuyer { get; set; }

        [JsonPropertyName("isMaker")]
        public bool IsMaker { get; set; }
    }
}
