using Render.Abstractions.Common;
using Render.Abstractions.Common.Models;

namespace Render.Abstractions.OrderBook;

/// <summary>
/// Контекст рендеринга с расширенными возможностями для стакана
/// </summary>
public interface IOrderBookRenderContext : IRenderContext, IDisposable
{
    /// <summary>
    /// Отрисовать границы ячейки с заданным цветом и толщиной
    /// </summary>
    /// <param name="x">X координата левого верхнего угла</param>
    /// <param name="y">Y координата левого верхнего угла</param>
    /// <param name="width">Ширина ячейки</param>
    /// <param name="height">Высота ячейки</param>
    /// <param name="color">Цвет границ</param>
    /// <param name="thickness">Толщина линии</param>
    void DrawCellBorders(int x, int y, int width, int height, RenderColor color, int thickness);

    /// <summary>
    /// Начать пакетную отрисовку прямоугольников
    /// Все последующие AddRectangleToBatch будут объединены в один вызов отрисовки
    /// </summary>
    void BeginRectangleBatch();

    /// <summary>
    /// Добавить заполненный прямоугольник в текущую пакетную отрисовку
    /// </summary>
    /// <param name="x">X координата левого верхнего угла</param>
    /// <param name="y">Y координата левого верхнего угла</param>
    /// <param name="width">Ширина</param>
    /// <param name="height">Высота</param>
    /// <param name="color">Цвет заливки</param>
    void AddRectangleToBatch(int x, int y, int width, int height, RenderColor color);

    /// <summary>
    /// Завершить пакетную отрисовку и выполнить все добавленные прямоугольники
    /// </summary>
    void FlushRectangleBatch();

    /// <summary>
    /// Отрисовать пунктирную линию
    /// </summary>
    /// <param name="x1">X начальной точки</param>
    /// <param name="y1">Y начальной точки</param>
    /// <param name="x2">X конечной точки</param>
    /// <param name="y2">Y конечной точки</param>
    /// <param name="color">Цвет линии</param>
    /// <param name="thickness">Толщина линии</param>
    void DrawDashedLine(int x1, int y1, int x2, int y2, RenderColor color, int thickness);
}
