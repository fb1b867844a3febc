using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.OrderBook;

/// <summary>
/// Калькулятор лэйаута стакана.
/// Вычисляет позиции колонок, строки и ширину баров объёма.
/// Используется рендерером для определения координат отрисовки.
/// </summary>
public interface IOrderBookLayoutCalculator
{
    /// <summary>
    /// Вычислить количество видимых строк на каждой стороне (bid/ask)
    /// </summary>
    /// <param name="area">Область рендеринга</param>
    /// <param name="rowHeight">Высота строки в пикселях</param>
    /// <returns>Количество строк на bid стороне (= на ask стороне)</returns>
    int CalculateVisibleRowsPerSide(RenderArea area, int rowHeight);

    /// <summary>
    /// Вычислить позиции колонок
    /// </summary>
    ColumnLayout CalculateColumnLayout(RenderArea area, OrderBookRenderSettings settings);

    /// <summary>
    /// Вычислить позицию строки
    /// </summary>
    RowPosition CalculateRowPosition(int rowIndex, int rowHeight, RenderArea area, int headerHeight = 0);

    /// <summary>
    /// Вычислить ширину бара объёма
    /// </summary>
    int CalculateVolumeBarWidth(float volumePercentage, int maxBarWidth);
}
