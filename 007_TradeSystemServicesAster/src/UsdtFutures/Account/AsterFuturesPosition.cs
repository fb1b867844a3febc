using TradeSystem.Core.Account;
namespace TradeSystem.Services.Aster.UsdtFutures.Account;
/// <summary>Открытая (или нулевая) позиция по символу (<c>GET /fapi/v3/account</c>, поле <c>positions</c>).</summary>
public sealed class AsterFuturesPosition : IMarginPosition
{
    /// <summary>Символ, напр. <c>"BTCUSDT"</c>.</summary>
    public string Symbol { get; }

    /// <summary>Текущая цена входа.</summary>
    public decimal EntryPrice { get; }

    /// <summary>Количество позиции (может быть от -maxNotional до maxNotional).</summary>
    public decimal PositionAmt { get; }

    /// <summary>Нереализованный PnL по позиции.</summary>
    public decimal UnrealizedProfit { get; }

    /// <summary>Плечо позиции (1–125).</summary>
    public int Leverage { get; }

    /// <summary>
    /// Сторона позиции: <c>"BOTH"</c> (one‑way mode), <c>"LONG"</c> / <c>"SHORT"</c> (hedge mode).
    /// </summary>
    public string PositionSide { get; }

    /// <summary>Изолированная ли позиция (<c>marginType == "isolated"</c>).</summary>
    public bool Isolated { get; }

    /// <summary>Есть ли позиция (|<see cref="PositionAmt"/>| &gt; 0).</summary>
    public bool HasPosition => PositionAmt != 0m;

    /// <summary>Текущая цена маркировки по символу.</summary>
    public decimal MarkPrice { get; }

    /// <summary>Цена ликвидации (0, если позиции нет).</summary>
    public decimal LiquidationPrice { get; }

    /// <summary>Изолированная маржа (для изолированных позиций).</summary>
    public decimal IsolatedMargin { get; }

    /// <summary>Время последнего обновления позиции (мс epoch).</summary>
    public long UpdateTime { get; }

    /// <summary>
    /// No validation is done. A negative PositionAmt is a short, and HasPosition is true for any
    /// nonzero amount. Empty() passes leverage 0, outside the documented 1–125, and updateTime 0.
    /// </summary>
    public AsterFuturesPosition(
        string symbol,
        decimal entryPrice,
        decimal positionAmt,
        decimal unrealizedProfit,
        int leverage,
        string positionSide,
        bool isolated,
        decimal markPrice,
        decimal liquidationPrice,
        decimal isolatedMargin,
        long updateTime)
    {
        Symbol = symbol;
        EntryPrice = entryPrice;
        PositionAmt = positionAmt;
        UnrealizedProfit = unrealizedProfit;
        Leverage = leverage;
        PositionSide = positionSide;
        Isolated = isolated;
        MarkPrice = markPrice;
        LiquidationPrice = liquidationPrice;
        IsolatedMargin = isolatedMargin;
        UpdateTime = updateTime;
    }

    /// <summary>Пустая позиция по символу (нет открытой позиции).</summary>
    public static AsterFuturesPosition Empty(string symbol)
        => new AsterFuturesPosition(symbol, 0m, 0m, 0m, 0, "BOTH", isolated: false, 0m, 0m, 0m, 0);
}
