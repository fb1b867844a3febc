/*
 * Describes one order's outcome inside a place-order reply: the assigned and client order ids, a
 * reqId, and an sCode/sMsg pair, all as plain strings.
 */
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class PlaceOrderResult
    {
        private string _ordId;
        private string _clOrdId;
        private string _reqId;
        private string _sCode;
        private string _sMsg;
        [JsonPropertyName("ordId")]
        public string OrdId
        {
            get { return _ordId; }
            set { _ordId = value; }
        }

        [JsonPropertyName("clOrdId")]
        public string ClOrdId
        {
            get { return _clOrdId; }
            set { _clOrdId = value; }
        }

        /// <summary>
        /// ReqId appears only in this result type, not in the amend or cancel results.
        /// </summary>
        [JsonPropertyName("reqId")]
        public string ReqId
        {
            get { return _reqId; }
            set { _reqId = value; }
        }

        /// <summary>
        /// SCode is a string, so any success check compares text, not a number; a JSON number token
        /// here would fail under default serializer options.
        /// </summary>
        [JsonPropertyName("sCode")]
        public string SCode
        {
            get { return _sCode; }
            set { _sCode = value; }
        }

        [JsonPropertyName("sMsg")]
        public string SMsg
        {
            get { return _sMsg; }
            set { _sMsg = value; }
        }
    }
}
