namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Тип линии стоп/тейк
/// </summary>
public enum StopTakeLineType
{
    /// <summary>
    /// Тейк-профит
    /// </summary>
    TakeProfit,

    /// <summary>
    /// Стоп-лосс
    /// </summary>
    StopLoss
}
