/*
 * Turns one Bybit linear execution record into a BybitLinearExecutionUpdate. The record arrives
 * from JSON as a BybitExecutionDto, with nearly every field kept as raw text.
 * BybitExecutionMapper.MapExecution does all of the parsing. It drops records that are incomplete,
 * that are not trades or that have no positive quantity. It parses numbers with the invariant
 * culture and maps side and order type text onto the core enums, with fallbacks.
 */
namespace Bybit.Payloads
{
    /// <summary>
    /// Mirrors one entry of an execution message's data array, with names bound through
    /// JsonPropertyName. Numeric values stay strings and are parsed later in MapExecution. IsMaker
    /// is the only typed field, so it must arrive as a JSON boolean.
    /// </summary>
    internal sealed class BybitExecutionDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("category")]
        public string Category { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("symbol")]
        public string Symbol { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("execId")]
        public string ExecId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("orderId")]
        public string OrderId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("orderLinkId")]
        public string OrderLinkId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("side")]
        public string Side { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("execPrice")]
        public string ExecPrice { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("execQty")]
        public string ExecQty { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("execFee")]
        public string ExecFee { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("feeCurrency")]
        public string FeeCurrency { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("execTime")]
        public string ExecTime { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("isMaker")]
        public bool IsMaker { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("execType")]
        public string ExecType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("closedSize")]
        public string ClosedSize { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("closedPnl")]
        public string ClosedPnl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("orderType")]
        public string OrderType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("stopOrderType")]
        public string StopOrderType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("execValue")]
        public string ExecValue { get; set; }
    }

    internal static class BybitExecutionMapper
    {
        /// <summary>
        /// Returns null instead of throwing for any record it rejects. Example: execPrice
        /// "25000.5", execQty "0.01", side "sell" and an empty closedSize give Sell at 25000.5 for
        /// 0.01 with ClosedSize null. The same record with execQty "0" returns null.
        /// </summary>
        public static TradeSystem.Services.Bybit.Linear.UserData.BybitLinearExecutionUpdate MapExecution(global::Bybit.Payloads.BybitExecutionDto execution)
        {
            if (string.IsNullOrEmpty(execution.Symbol) || string.IsNullOrEmpty(execution.ExecId)) return null;
            // A missing execType passes. Any value other than Trade, in any letter case, is
            // rejected.
            if (!string.IsNullOrEmpty(execution.ExecType) && !string.Equals(execution.ExecType, "Trade", global::System.StringComparison.OrdinalIgnoreCase)) return null;
            decimal price, quantity;
            // Price and quantity must both parse, and quantity must be above zero, or the record
            // is dropped.
            if (!decimal.TryParse(execution.ExecPrice, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out price) || !decimal.TryParse(execution.ExecQty, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out quantity) || quantity <= decimal.Zero) return null;
            decimal fee;
            // Fee and time are optional: a failed parse leaves them at zero. The time is parsed as
            // an integer in the current culture.
            decimal.TryParse(execution.ExecFee, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out fee);
            long execTime;
            long.TryParse(execution.ExecTime, out execTime);
            TradeSystem.Core.UserData.OrderSide side;
            TradeSystem.Core.UserData.OrderType orderType;
            decimal? closedSize;
            decimal? closedPnl;
            string text = execution.Side?.ToUpperInvariant();
            // Side text is compared after upper-casing, so "sell" and "Sell" both map to Sell,
            // while null or unknown text falls back to Buy. Order type follows the same pattern,
            // with Limit as its fallback.
            side = ((text == "BUY") ? TradeSystem.Core.UserData.OrderSide.Buy : ((text == "SELL") ? TradeSystem.Core.UserData.OrderSide.Sell : TradeSystem.Core.UserData.OrderSide.Buy));
            text = execution.OrderType?.ToUpperInvariant();
            orderType = ((text == "LIMIT") ? TradeSystem.Core.UserData.OrderType.Limit : ((text == "MARKET") ? TradeSystem.Core.UserData.OrderType.Market : TradeSystem.Core.UserData.OrderType.Limit));
            closedSize = null;
            decimal closedSizeValue;
            // Closed size and closed PnL stay null when absent or unparseable, so a fill with no
            // closing part stays distinct from an explicit zero.
            if (!string.IsNullOrEmpty(execution.ClosedSize) && decimal.TryParse(execution.ClosedSize, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out closedSizeValue)) closedSize = closedSizeValue;
            closedPnl = null;
            decimal closedPnlValue;
            if (!string.IsNullOrEmpty(execution.ClosedPnl) && decimal.TryParse(execution.ClosedPnl, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out closedPnlValue)) closedPnl = closedPnlValue;
            // The execution time fills both of the first two constructor arguments, and a missing
            // fee currency becomes USDT. OrderId and ExecId both pass through
            // SymbolIdHasher.ParseSymbolId.
            return new TradeSystem.Services.Bybit.Linear.UserData.BybitLinearExecutionUpdate(execTime, execTime, execution.Symbol, side, orderType, price, quantity, fee, execution.FeeCurrency ?? "USDT", global::Bybit.Payloads.SymbolIdHasher.ParseSymbolId(execution.OrderId), global::Bybit.Payloads.SymbolIdHasher.ParseSymbolId(execution.ExecId), execution.IsMaker, closedPnl, closedSize);
        }
    }
}
