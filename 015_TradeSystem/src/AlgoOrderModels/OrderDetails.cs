/*
 * Maps one order record from a list reply onto string properties, one per JSON key, with no
 * validation or type conversion. OrderListResponse carries a list of these in its Data property,
 * so each element of that reply's data array becomes one instance.
 */
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class OrderDetails
    {
        private string _instId;
        private string _ordId;
        private string _clOrdId;
        private string _side;
        private string _ordType;
        /// <summary>
        /// Price, size, filled size and average price are all held as strings, so callers must
        /// parse them before any arithmetic. Under default serializer options a JSON number token
        /// in these keys fails deserialization, so the reply must quote them.
        /// </summary>
        private string _px;
        private string _sz;
        private string _fillSz;
        private string _avgPx;
        /// <summary>
        /// State is raw text; matching it against expected values is left to the caller, and an
        /// unknown value passes through unchanged.
        /// </summary>
        private string _state;
        private string _tdMode;
        private string _posSide;
        /// <summary>
        /// ReduceOnly is a string here, unlike the bool? on PlaceOrderRequest, so a JSON boolean
        /// token would not bind by default and any check must compare text.
        /// </summary>
        private string _reduceOnly;
        /// <summary>
        /// CTime stays as raw text; nothing in this class converts it to a date or number.
        /// </summary>
        private string _cTime;
        [JsonPropertyName("instId")]
        public string InstId
        {
            get { return _instId; }
            set { _instId = value; }
        }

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

        [JsonPropertyName("side")]
        public string Side
        {
            get { return _side; }
            set { _side = value; }
        }

        [JsonPropertyName("ordType")]
        public string OrdType
        {
            get { return _ordType; }
            set { _ordType = value; }
        }

        [JsonPropertyName("px")]
        public string Px
        {
            get { return _px; }
            set { _px = value; }
        }

        [JsonPropertyName("sz")]
        public string Sz
        {
            get { return _sz; }
            set { _sz = value; }
        }

        [JsonPropertyName("fillSz")]
        public string FillSz
        {
            get { return _fillSz; }
            set { _fillSz = value; }
        }

        [JsonPropertyName("avgPx")]
        public string AvgPx
        {
            get { return _avgPx; }
            set { _avgPx = value; }
        }

        [JsonPropertyName("state")]
        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        [JsonPropertyName("tdMode")]
        public string TdMode
        {
            get { return _tdMode; }
            set { _tdMode = value; }
        }

        [JsonPropertyName("posSide")]
        public string PosSide
        {
            get { return _posSide; }
            set { _posSide = value; }
        }

        [JsonPropertyName("reduceOnly")]
        public string ReduceOnly
        {
            get { return _reduceOnly; }
            set { _reduceOnly = value; }
        }

        [JsonPropertyName("cTime")]
        public string CTime
        {
            get { return _cTime; }
            set { _cTime = value; }
        }
    }
}
