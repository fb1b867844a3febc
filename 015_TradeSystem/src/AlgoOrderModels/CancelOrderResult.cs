/*
 * Describes one order's outcome inside a cancel reply: the order ids echoed back and an sCode/sMsg
 * pair, all kept as plain strings with no parsing.
 */
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class CancelOrderResult
    {
        private string _ordId;
        private string _clOrdId;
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
