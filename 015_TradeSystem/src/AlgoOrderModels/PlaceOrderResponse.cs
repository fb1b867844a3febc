/*
 * Holds a deserialized reply to a place-order call: a string code and msg plus a list of per-order
 * results, each property bound to its JSON key by the attribute above it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class PlaceOrderResponse
    {
        private string _code;
        private string _msg;
        private List<PlaceOrderResult> _data;
        [JsonPropertyName("code")]
        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        [JsonPropertyName("msg")]
        public string Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }

        /// <summary>
        /// Left null when the reply carries no data key, so check for null before iterating.
        /// </summary>
        [JsonPropertyName("data")]
        public List<PlaceOrderResult> Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
