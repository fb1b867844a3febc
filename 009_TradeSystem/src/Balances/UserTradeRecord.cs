/*
 * Holds one futures fill as a read-only IUserTrade. The constructor sets every field once, and
 * each property returns its matching field. PositionSide is the exception: it is always null,
 * because the record stores no position side.
 */
using TradeSystem.Core.UserData;

namespace Balances;

/// <summary>
/// Bitget UsdtFutures 历史成交记录（对应 /api/v2/mix/order/fills）
/// </summary>
internal sealed class UserTradeRecord : IUserTrade
{
    private readonly string _symbol;
    private readonly long _tradeId;
    private readonly long _orderId;
    private readonly OrderSide _side;
    private readonly decimal _price;
    private readonly decimal _quantity;
    private readonly decimal _realizedPnl;
    private readonly decimal _commission;
    private readonly string _commissionAsset;
    private readonly long _time;
    private readonly bool _isMaker;

    public string Symbol => _symbol;
    public long TradeId => _tradeId;
    /// <summary>
    /// Always null: no position side is captured for these fills.
    /// </summary>
    public string? PositionSide => null;
    public long OrderId => _orderId;
    public OrderSide Side => _side;
    public decimal Price => _price;
    public decimal Quantity => _quantity;
    public decimal RealizedPnl => _realizedPnl;
    public decimal Commission => _commission;
    public string CommissionAsset => _commissionAsset;
    public long Time => _time;
    public bool IsMaker => _isMaker;

    /// <summary>
    /// Values are stored as given, with no checks. In this document the history service supplies
    /// them after it has already dropped fills with a non-positive price or quantity, and it passes
    /// an empty string as the commission asset when no fee detail exists.
    /// </summary>
    public UserTradeRecord(string symbol, long tradeId, long orderId, OrderSide side, decimal price, decimal quantity, decimal realizedPnl, decimal commission, string commissionAsset, long time, bool isMaker)
    {
        _symbol = symbol;
        _tradeId = tradeId;
        _orderId = orderId;
        _side = side;
        _price = price;
        _quantity = quantity;
        _realizedPnl = realizedPnl;
        _commission = commission;
        _commissionAsset = commissionAsset;
        _time = time;
        _isMaker = isMaker;
    }
}
