namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Сторона стакана
/// </summary>
public enum OrderBookSide
{
    /// <summary>
    /// Покупки
    /// </summary>
    Bid = 0,

    /// <summary>
    /// Продажи
    /// </summary>
    Ask = 1
}
