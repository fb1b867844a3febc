namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Действие кнопки на линии стоп/тейк
/// </summary>
public enum StopTakeButtonAction
{
    /// <summary>
    /// Установить
    /// </summary>
    Set = 0,

    /// <summary>
    /// Отменить
    /// </summary>
    Cancel = 1,

    /// <summary>
    /// Изменить
    /// </summary>
    Edit = 2
}
