/*
 * Builds the JSON body for a place-order call. Five fields start as empty strings and carry no
 * ignore attribute, so they are written even when unset. The other five start null and are left
 * out of the output while null, so a caller sets only those it needs.
 */
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class PlaceOrderRequest
    {
        private string _instId = string.Empty;
        private string _tdMode = string.Empty;
        private string _side = string.Empty;
        private string _ordType = string.Empty;
        /// <summary>
        /// Sz is text, so the caller formats the quantity itself; the class does no rounding or
        /// range check.
        /// </summary>
        private string _sz = string.Empty;
        /// <summary>
        /// Leaving Px null sends no price key at all, while setting it to an empty string would
        /// still send "px": "".
        /// </summary>
        private string _px;
        private string _clOrdId;
        /// <summary>
        /// bool? gives three states: null omits the key, while true or false are written as JSON
        /// booleans, not strings.
        /// </summary>
        private bool? _reduceOnly;
        private string _posSide;
        /// <summary>
        /// TgtCcy, like PosSide, is omitted while null, so an order that does not need it sends
        /// neither key.
        /// </summary>
        private string _tgtCcy;
        [JsonPropertyName("instId")]
        public string InstId
        {
            get { return _instId; }
            set { _instId = value; }
        }

        [JsonPropertyName("tdMode")]
        public string TdMode
        {
            get { return _tdMode; }
            set { _tdMode = value; }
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

        [JsonPropertyName("sz")]
        public string Sz
        {
            get { return _sz; }
            set { _sz = value; }
        }

        [JsonPropertyName("px")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Px
        {
            get { return _px; }
            set { _px = value; }
        }

        [JsonPropertyName("clOrdId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ClOrdId
        {
            get { return _clOrdId; }
            set { _clOrdId = value; }
        }

        [JsonPropertyName("reduceOnly")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ReduceOnly
        {
            get { return _reduceOnly; }
            set { _reduceOnly = value; }
        }

        [JsonPropertyName("posSide")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string PosSide
        {
            get { return _posSide; }
            set { _posSide = value; }
        }

        [JsonPropertyName("tgtCcy")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string TgtCcy
        {
            get { return _tgtCcy; }
            set { _tgtCcy = value; }
        }
    }
}
