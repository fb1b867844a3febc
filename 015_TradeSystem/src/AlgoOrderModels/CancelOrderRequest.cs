/*
 * Builds the JSON body for a cancel call: an instrument id with no ignore attribute, and two order
 * identifiers that are dropped from the output while null.
 */
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class CancelOrderRequest
    {
        /// <summary>
        /// Starts as an empty string, so an unset instrument serializes as "" rather than null.
        /// </summary>
        private string _instId = string.Empty;
        private string _ordId;
        private string _clOrdId;
        [JsonPropertyName("instId")]
        public string InstId
        {
            get { return _instId; }
            set { _instId = value; }
        }

        [JsonPropertyName("ordId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string OrdId
        {
            get { return _ordId; }
            set { _ordId = value; }
        }

        [JsonPropertyName("clOrdId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ClOrdId
        {
            get { return _clOrdId; }
            set { _clOrdId = value; }
        }
    }
}
