namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Бейдж чистого исполнения раунда, спавнится в ценовом столбце.
/// </summary>
/// <remarks>
/// Имя стороны — не «Bid/Ask», а именно «Buy/Sell» (по роли пользователя).
/// </remarks>
public readonly struct ExecutionBadge
{
    /// <summary>
    /// Цена уровня, где закрылась сделка.
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// Нетто-объём исполнений.
    /// </summary>
    public decimal NetQuantity { get; }

    /// <summary>
    /// Отображаемый объём.
    /// </summary>
    public decimal DisplayQuantity { get; }

    /// <summary>
    /// Режим в котором показывать объём ($, quote).
    /// </summary>
    public bool IsQuoteMode { get; }

    /// <summary>
    /// Направление сделки: true — покупка, false — продажа.
    /// </summary>
    public bool IsBuy { get; }

    /// <summary>
    /// Навешена ли курсором мышь на бейдж.
    /// </summary>
    public bool IsHovered { get; }

    /// <summary>
    /// The net quantity is the actual amount traded. The display quantity is what is shown, for
    /// example in quote units when IsQuoteMode is true.
    /// </summary>
    public ExecutionBadge(decimal price, decimal netQuantity, decimal displayQuantity,
                          bool isQuoteMode, bool isBuy, bool isHovered = false)
    {
        Price = price;
        NetQuantity = netQuantity;
        DisplayQuantity = displayQuantity;
        IsQuoteMode = isQuoteMode;
        IsBuy = isBuy;
        IsHovered = isHovered;
    } // ExecutionBadge

    /// <summary>
    /// Возвращает новый бейдж с обновлённым статусом наведения.
    /// </summary>
    public ExecutionBadge WithHovered(bool isHovered)
    {
        // The struct is read-only, so changing the hover state means building a copy with every
        // other field kept.
        return new ExecutionBadge(Price, NetQuantity, DisplayQuantity, IsQuoteMode, IsBuy, isHovered);
    } // WithHovered
} // ExecutionBadge
