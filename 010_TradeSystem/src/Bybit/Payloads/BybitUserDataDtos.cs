/*
 * Defines the JSON shapes for a Bybit V5 trade-execution response, plus an immutable spot trade
 * that implements IUserTrade. BybitUserTradeResponse wraps a status code, a message and a result.
 * The result holds a list of BybitUserTradeItem rows, a page cursor and a category. The item keeps
 * prices, quantities, fees, ids and times as strings, while BybitSpotUserTrade holds them as
 * decimal and long, so a caller must parse each row when building a trade.
 */
using System.Text.Json.Serialization;
using TradeSystem.Core.UserData;

namespace Bybit.Payloads;

/// <summary>
/// Bybit V5 response payload format.
/// </summary>
internal sealed class BybitUserTradeResponse
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("retMsg")]
    public string RetMsg { get; set; }

    [JsonPropertyName("result")]
    public BybitUserTradeResult Result { get; set; }
}

internal sealed class BybitUserTradeResult
{
    /// <summary>
    /// Stays null when the payload has no list property, since no default collection is created.
    /// </summary>
    [JsonPropertyName("list")]
    public System.Collections.Generic.List<BybitUserTradeItem> List { get; set; }

    [JsonPropertyName("nextPageCursor")]
    public string NextPageCursor { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; }
}

/// <summary>
/// Bybit execution fields.
/// </summary>
internal sealed class BybitUserTradeItem
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("execId")]
    public string ExecId { get; set; }

    [JsonPropertyName("orderId")]
    public string OrderId { get; set; }

    [JsonPropertyName("side")]
    public string Side { get; set; }

    /// <summary>
    /// Kept as text to match the JSON strings; the decimal Price and Quantity of BybitSpotUserTrade
    /// must be parsed from values like this.
    /// </summary>
    [JsonPropertyName("execPrice")]
    public string ExecPrice { get; set; }

    [JsonPropertyName("execQty")]
    public string ExecQty { get; set; }

    [JsonPropertyName("execFee")]
    public string ExecFee { get; set; }

    [JsonPropertyName("feeCurrency")]
    public string FeeCurrency { get; set; }

    [JsonPropertyName("execTime")]
    public string ExecTime { get; set; }

    /// <summary>
    /// Unlike the other fields this is a JSON boolean, read directly without any parsing.
    /// </summary>
    [JsonPropertyName("isMaker")]
    public bool IsMaker { get; set; }
}

/// <summary>
/// Spot user trade exposed as IUserTrade.
/// </summary>
internal sealed class BybitSpotUserTrade : IUserTrade
{
    private readonly string _symbol;
    /// <summary>
    /// A long, whereas the item's ExecId and OrderId are strings, so ids must be numeric text to be
    /// converted.
    /// </summary>
    private readonly long _tradeId;
    private readonly long _orderId;
    private readonly OrderSide _side;
    private readonly decimal _price;
    private readonly decimal _quantity;
    private readonly decimal _commission;
    private readonly string _commissionAsset;
    private readonly long _time;
    private readonly bool _isMaker;

    public string Symbol => _symbol;
    public long TradeId => _tradeId;
    public long OrderId => _orderId;
    public OrderSide Side => _side;
    public decimal Price => _price;
    public decimal Quantity => _quantity;
    public decimal RealizedPnl => 0; // Spot orders do not have realized PnL
    public decimal Commission => _commission;
    public string CommissionAsset => _commissionAsset;
    public long Time => _time;
    public bool IsMaker => _isMaker;
    public string PositionSide => null; // Spot has no position side

    /// <summary>
    /// Stores each argument unchanged with no validation; RealizedPnl and PositionSide are fixed
    /// values and are not passed in.
    /// </summary>
    public BybitSpotUserTrade(
        string symbol,
        long tradeId,
        long orderId,
        OrderSide side,
        decimal price,
        decimal quantity,
        decimal commission,
        string commissionAsset,
        long time,
        bool isMaker)
    {
        _symbol = symbol;
        _tradeId = tradeId;
        _orderId = orderId;
        _side = side;
        _price = price;
        _quantity = quantity;
        _commission = commission;
        _commissionAsset = commissionAsset;
        _time = time;
        _isMaker = isMaker;
    }
}
