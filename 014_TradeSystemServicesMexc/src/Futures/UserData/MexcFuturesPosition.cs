/*
 * Holds one futures position as an immutable margin position. The constructor copies every field,
 * and the getters return them unchanged. HasPosition is the only derived member, and it depends
 * only on whether the stored amount is nonzero.
 */
using TradeSystem.Core.Account;

namespace TradeSystem.Services.Mexc.Futures.UserData;

public sealed class MexcFuturesPosition : IMarginPosition
{
    private readonly string symbol;
    private readonly decimal entryPrice;
    /// <summary>
    /// The amount is stored as given, with no sign or range check, so a negative value stays
    /// negative.
    /// </summary>
    private readonly decimal positionAmt;
    private readonly decimal unrealizedProfit;
    /// <summary>
    /// The leverage is kept as the caller's integer, with no range check, so zero or a negative
    /// value is accepted.
    /// </summary>
    private readonly int leverage;
    /// <summary>
    /// The side is kept as the caller's string, unchecked against any fixed set of values.
    /// </summary>
    private readonly string positionSide;
    private readonly bool isolated;
    private readonly long positionId;
    private readonly decimal initialMargin;
    /// <summary>
    /// The hold average price is stored separately from the entry price, and nothing here keeps the
    /// two equal.
    /// </summary>
    private readonly decimal holdAvgPrice;
    private readonly long updateTime;

    public string Symbol => symbol;

    public decimal EntryPrice => entryPrice;

    public decimal PositionAmt => positionAmt;

    public decimal UnrealizedProfit => unrealizedProfit;

    public int Leverage => leverage;

    public string PositionSide => positionSide;

    public bool Isolated => isolated;

    /// <summary>
    /// Any nonzero amount counts as a position, so -0.5 gives true and only exactly 0 gives false.
    /// </summary>
    public bool HasPosition => positionAmt != 0m;

    public long PositionId => positionId;

    public decimal InitialMargin => initialMargin;

    public decimal HoldAvgPrice => holdAvgPrice;

    public long UpdateTime => updateTime;

    public MexcFuturesPosition(
        string symbol,
        decimal entryPrice,
        decimal positionAmt,
        decimal unrealizedProfit,
        int leverage,
        string positionSide,
        bool isolated,
        long positionId,
        decimal initialMargin,
        decimal holdAvgPrice,
        long updateTime)
    {
        this.symbol = symbol;
        this.entryPrice = entryPrice;
        this.positionAmt = positionAmt;
        this.unrealizedProfit = unrealizedProfit;
        this.leverage = leverage;
        this.positionSide = positionSide;
        this.isolated = isolated;
        this.positionId = positionId;
        this.initialMargin = initialMargin;
        this.holdAvgPrice = holdAvgPrice;
        this.updateTime = updateTime;
    }
}
