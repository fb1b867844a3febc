using Render.Abstractions.Common.Models;

namespace Render.Abstractions.Common;

/// <summary>
/// Абстрактный контекст рендеринга для отрисовки примитивов.
/// Инкапсулирует конкретную графическую библиотеку (SkiaSharp, WinForms GDI+ и т.д.).
/// </summary>
public interface IRenderContext : IDisposable
{
    /// <summary>
    /// Начать новый кадр рендеринга
    /// </summary>
    void BeginFrame();

    /// <summary>
    /// Завершить текущий кадр и показать результат
    /// </summary>
    void EndFrame();

    /// <summary>
    /// Очистить область рендеринга заданным цветом
    /// </summary>
    void Clear(RenderColor backgroundColor);

    /// <summary>
    /// Отрисовать прямоугольник
    /// </summary>
    /// <param name="position">Позиция и размер</param>
    /// <param name="color">Цвет</param>
    /// <param name="filled">Заполнен ли прямоугольник</param>
    void DrawRectangle(RenderPosition position, RenderColor color, bool filled);

    /// <summary>
    /// Отрисовать скруглённый прямоугольник
    /// </summary>
    /// <param name="x">X координата левого верхнего угла</param>
    /// <param name="y">Y координата левого верхнего угла</param>
    /// <param name="width">Ширина</param>
    /// <param name="height">Высота</param>
    /// <param name="color">Цвет</param>
    /// <param name="filled">Заполнен ли прямоугольник</param>
    /// <param name="radius">Радиус скругления</param>
    void DrawRoundedRectangle(int x, int y, int width, int height, RenderColor color, bool filled, int radius);

    /// <summary>
    /// Отрисовать линию
    /// </summary>
    /// <param name="x1">X начала</param>
    /// <param name="y1">Y начала</param>
    /// <param name="x2">X конца</param>
    /// <param name="y2">Y конца</param>
    /// <param name="color">Цвет</param>
    /// <param name="thickness">Толщина</param>
    void DrawLine(int x1, int y1, int x2, int y2, RenderColor color, int thickness);

    /// <summary>
    /// Отрисовать текст
    /// </summary>
    /// <param name="text">Текст</param>
    /// <param name="position">Позиция текста</param>
    /// <param name="color">Цвет</param>
    /// <param name="fontSize">Размер шрифта</param>
    void DrawText(string text, RenderPosition position, RenderColor color, int fontSize);

    /// <summary>
    /// Измерить размер текста
    /// </summary>
    /// <param name="text">Текст</param>
    /// <param name="fontSize">Размер шрифта</param>
    /// <returns>Размер в пикселях</returns>
    TextMeasurement MeasureText(string text, int fontSize);
}
