/*
 * Holds a deserialized reply to a cancel call: a string code and msg plus a list of per-order
 * results, each property bound to its JSON key by the attribute above it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class CancelOrderResponse
    {
        private string _code;
        private string _msg;
        private List<CancelOrderResult> _data;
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
        public List<CancelOrderResult> Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
