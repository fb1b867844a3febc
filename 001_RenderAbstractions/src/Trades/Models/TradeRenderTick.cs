namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Тик сделки для отрисовки в UI с сохраненным временем
/// </summary>
public readonly struct TradeRenderTick
{
    /// <summary>
    /// ID сделки
    /// </summary>
    public long TradeId { get; }

    /// <summary>
    /// Цена сделки
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// Количество
    /// </summary>
    public decimal Quantity { get; }

    /// <summary>
    /// Тип сделки (Buy/Sell)
    /// </summary>
    public TradeSide Side { get; }

    /// <summary>
    /// Точное время сделки
    /// </summary>
    public DateTimeOffset TradeTime { get; }

    /// <summary>
    /// Конструктор
    /// </summary>
    public TradeRenderTick(long tradeId, decimal price, decimal quantity, TradeSide side, DateTimeOffset tradeTime)
    {
        // Keeps the exact trade time alongside the trade, so the panel can place or age ticks by
        // when they happened rather than when they arrived.
        TradeId = tradeId;
        Price = price;
        Quantity = quantity;
        Side = side;
        TradeTime = tradeTime;
    }
} // TradeRenderTick
