using Render.Abstractions.Common;
using Render.Abstractions.Common.Models;

namespace Render.Abstractions.Trades;

/// <summary>
/// Контекст рендеринга для ленты сделок с расширенными возможностями.
/// Расширяет базовый IRenderContext специфичными для тиков методами.
/// </summary>
public interface ITradesRenderContext : IRenderContext, IDisposable
{
    /// <summary>
    /// Отрисовать закрашенный круг
    /// </summary>
    /// <param name="centerX">X центра круга</param>
    /// <param name="centerY">Y центра круга</param>
    /// <param name="radius">Радиус круга</param>
    /// <param name="fillColor">Цвет заливки</param>
    void DrawFilledCircle(int centerX, int centerY, int radius, RenderColor fillColor);

    /// <summary>
    /// Отрисовать обводку круга
    /// </summary>
    /// <param name="centerX">X центра круга</param>
    /// <param name="centerY">Y центра круга</param>
    /// <param name="radius">Радиус круга</param>
    /// <param name="strokeColor">Цвет обводки</param>
    /// <param name="strokeThickness">Толщина обводки</param>
    void DrawCircleStroke(int centerX, int centerY, int radius, RenderColor strokeColor, int strokeThickness);

    /// <summary>
    /// Отрисовать круг с заливкой и обводкой
    /// </summary>
    /// <param name="centerX">X центра круга</param>
    /// <param name="centerY">Y центра круга</param>
    /// <param name="radius">Радиус круга</param>
    /// <param name="fillColor">Цвет заливки</param>
    /// <param name="strokeColor">Цвет обводки</param>
    /// <param name="strokeThickness">Толщина обводки</param>
    void DrawCircle(int centerX, int centerY, int radius, RenderColor fillColor, RenderColor strokeColor, int strokeThickness);

    /// <summary>
    /// Отрисовать текст по центру указанной точки
    /// </summary>
    /// <param name="text">Текст</param>
    /// <param name="centerX">X центра</param>
    /// <param name="centerY">Y центра</param>
    /// <param name="color">Цвет</param>
    /// <param name="fontSize">Размер шрифта</param>
    void DrawTextCentered(string text, int centerX, int centerY, RenderColor color, int fontSize);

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
