namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Область клика по уровню стакана
/// </summary>
public enum OrderBookClickArea
{
    /// <summary>
    /// Цена
    /// </summary>
    Price = 0,

    /// <summary>
    /// Количество
    /// </summary>
    Quantity = 1,

    /// <summary>
    /// Индикатор объёма
    /// </summary>
    VolumeIndicator = 2,

    /// <summary>
    /// Клик вне активной области
    /// </summary>
    None = 3
}
