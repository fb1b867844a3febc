/*
 * Immutable fill record behind IUserTrade: the constructor copies each argument into a readonly
 * field, and each property returns its field as is, so an instance never changes after it is
 * built.
 */
using TradeSystem.Core.UserData;

namespace App.Market.Models;

internal sealed class UserTradeRecord : IUserTrade
{
    private readonly string      _symbol;
    private readonly long        _tradeId;
    private readonly long        _orderId;
    private readonly OrderSide   _side;
    private readonly decimal     _price;
    private readonly decimal     _quantity;
    private readonly decimal     _commission;
    private readonly string      _commissionAsset;
    private readonly long        _time;
    private readonly bool        _isMaker;

    public UserTradeRecord(
        string    symbol,
        long      tradeId,
        long      orderId,
        OrderSide side,
        decimal   price,
        decimal   quantity,
        decimal   commission,
        string    commissionAsset,
        long      time,
        bool      isMaker)
    {
        _symbol          = symbol;
        _tradeId         = tradeId;
        _orderId         = orderId;
        _side            = side;
        _price           = price;
        _quantity        = quantity;
        _commission      = commission;
        _commissionAsset = commissionAsset;
        _time            = time;
        _isMaker         = isMaker;
    }

    public string    Symbol          => _symbol;
    public long      TradeId         => _tradeId;
    public long      OrderId         => _orderId;
    public OrderSide Side            => _side;
    public decimal   Price           => _price;
    public decimal   Quantity        => _quantity;
    /// <summary>
    /// Always zero, because no constructor argument feeds it; callers that total realised profit
    /// get 0 for every record of this type.
    /// </summary>
    public decimal   RealizedPnl     => 0m;
    public decimal   Commission      => _commission;
    public string    CommissionAsset => _commissionAsset;
    public long      Time            => _time;
    public bool      IsMaker         => _isMaker;
    /// <summary>
    /// Always null, because the record has no position-side input.
    /// </summary>
    public string?   PositionSide    => null;
}
