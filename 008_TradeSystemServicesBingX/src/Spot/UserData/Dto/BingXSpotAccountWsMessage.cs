/*
 * Spot ACCOUNT_UPDATE websocket frame, carrying the event either nested under data or flattened at
 * the top level as e, E and a; the stream service uses data and falls back to the top-level fields
 * when data has no account.
 */
using System.Text.Json.Serialization;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common.UserData.Dto;
using TradeSystem.Services.BingX.Spot.UserData.Dto;

namespace TradeSystem.Services.BingX.Spot.UserData.Dto
{
    public sealed class BingXSpotAccountWsMessage
    {
        [JsonPropertyName("dataType")]
        public string? DataType { get; set; }

        [JsonPropertyName("data")]
        public BingXAccountWsEvent? Data { get; set; }

        // Альтернативный формат: событие на верхнем уровне кадра (e/E/a).
        [JsonPropertyName("e")]
        public string EventType { get; set; }

        /// <summary>
        /// E may arrive as a JSON number or as a numeric string.
        /// </summary>
        [JsonPropertyName("E")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public long EventTime { get; set; }

        [JsonPropertyName("a")]
        public BingXAccountWsData? Account { get; set; }
    }
}
