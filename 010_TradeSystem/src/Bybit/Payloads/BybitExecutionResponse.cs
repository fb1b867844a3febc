/*
 * Describes the shape of an execution-list reply so System.Text.Json can deserialize it. An
 * ApiResponse envelope carries a status code and message plus one ExecutionPage, which holds a
 * list of ExecutionRecord entries, a cursor string and a category. Each type is a plain mutable
 * holder with a private backing field behind every property and no logic, so deserialization fills
 * them through the public setters. Members absent from the JSON keep their defaults: null for
 * strings and lists, zero for RetCode, false for IsMaker.
 */
using System.Text.Json.Serialization;

namespace Bybit.Payloads
{
    /// <summary>
    /// Nothing here links Result to RetCode, and Result stays null when the reply has no "result"
    /// member, so readers must test it before walking into the page.
    /// </summary>
    internal sealed class ApiResponse
    {
        [JsonPropertyName("retCode")]
        public int RetCode
        {
            get => _retCode;
            set => _retCode = value;
        }
        private int _retCode;

        [JsonPropertyName("retMsg")]
        public string RetMsg
        {
            get => _retMsg;
            set => _retMsg = value;
        }
        private string _retMsg;

        [JsonPropertyName("result")]
        public ExecutionPage Result
        {
            get => _result;
            set => _result = value;
        }
        private ExecutionPage _result;
    }

    internal sealed class ExecutionPage
    {
        /// <summary>
        /// List is null, not empty, when "list" is missing from the JSON; only an explicit empty
        /// array yields an empty list.
        /// </summary>
        [JsonPropertyName("list")]
        public System.Collections.Generic.List<ExecutionRecord> List
        {
            get => _list;
            set => _list = value;
        }
        private System.Collections.Generic.List<ExecutionRecord> _list;

        /// <summary>
        /// Carried through verbatim; this class neither interprets the cursor nor marks a final
        /// page itself.
        /// </summary>
        [JsonPropertyName("nextPageCursor")]
        public string NextPageCursor
        {
            get => _nextPageCursor;
            set => _nextPageCursor = value;
        }
        private string _nextPageCursor;

        [JsonPropertyName("category")]
        public string Category
        {
            get => _category;
            set => _category = value;
        }
        private string _category;
    }

    internal sealed class ExecutionRecord
    {
        [JsonPropertyName("symbol")]
        public string Symbol
        {
            get => _symbol;
            set => _symbol = value;
        }
        private string _symbol;

        [JsonPropertyName("execId")]
        public string ExecId
        {
            get => _execId;
            set => _execId = value;
        }
        private string _execId;

        [JsonPropertyName("orderId")]
        public string OrderId
        {
            get => _orderId;
            set => _orderId = value;
        }
        private string _orderId;

        [JsonPropertyName("side")]
        public string Side
        {
            get => _side;
            set => _side = value;
        }
        private string _side;

        /// <summary>
        /// Price, quantity, fee and the other amounts in this record are strings, so a value such
        /// as "0.0015" keeps its exact text; parsing with decimal and CultureInfo.InvariantCulture
        /// keeps the digits exact whatever the machine's locale.
        /// </summary>
        [JsonPropertyName("execPrice")]
        public string ExecPrice
        {
            get => _execPrice;
            set => _execPrice = value;
        }
        private string _execPrice;

        [JsonPropertyName("execQty")]
        public string ExecQty
        {
            get => _execQty;
            set => _execQty = value;
        }
        private string _execQty;

        [JsonPropertyName("execFee")]
        public string ExecFee
        {
            get => _execFee;
            set => _execFee = value;
        }
        private string _execFee;

        [JsonPropertyName("feeCurrency")]
        public string FeeCurrency
        {
            get => _feeCurrency;
            set => _feeCurrency = value;
        }
        private string _feeCurrency;

        /// <summary>
        /// Left as raw text; its unit and format are not fixed by this class, so any conversion
        /// happens in the code that reads it.
        /// </summary>
        [JsonPropertyName("execTime")]
        public string ExecTime
        {
            get => _execTime;
            set => _execTime = value;
        }
        private string _execTime;

        /// <summary>
        /// Unlike its neighbours this is a bool, so the JSON must hold a literal true or false;
        /// under default serializer options a quoted "true" makes deserialization throw a
        /// JsonException.
        /// </summary>
        [JsonPropertyName("isMaker")]
        public bool IsMaker
        {
            get => _isMaker;
            set => _isMaker = value;
        }
        private bool _isMaker;

        [JsonPropertyName("closedSize")]
        public string ClosedSize
        {
            get => _closedSize;
            set => _closedSize = value;
        }
        private string _closedSize;

        [JsonPropertyName("execType")]
        public string ExecType
        {
            get => _execType;
            set => _execType = value;
        }
        private string _execType;

        [JsonPropertyName("execValue")]
        public string ExecValue
        {
            get => _execValue;
            set => _execValue = value;
        }
        private string _execValue;

        [JsonPropertyName("feeRate")]
        public string FeeRate
        {
            get => _feeRate;
            set => _feeRate = value;
        }
        private string _feeRate;

        [JsonPropertyName("markPrice")]
        public string MarkPrice
        {
            get => _markPrice;
            set => _markPrice = value;
        }
        private string _markPrice;
    }
}
