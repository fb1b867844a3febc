/*
 * Envelope of a spot order websocket frame; the stream service ignores frames whose data is null.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.Spot.UserData.Dto
{
    public sealed class BingXSpotOrderWsMessage
    {
        [JsonPropertyName("dataType")]
        public string DataType { get; set; }

        [JsonPropertyName("data")]
        public BingXSpotOrderWsData Data { get; set; }
    }
}
