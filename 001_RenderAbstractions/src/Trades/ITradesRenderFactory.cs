using Render.Abstractions.Trades;

namespace Render.Abstractions.Trades;

/// <summary>
/// Фабрика для создания рендереров ленты сделок.
/// Выбирает конкретную реализацию (AvaloniaUI, WinForms и т.д.).
/// </summary>
public interface ITradesRenderFactory
{
    /// <summary>
    /// Создать рендерер и контекст для типа RenderingTechnology из настроек
    /// </summary>
    /// <returns>Кортеж с рендерером и контекстом</returns>
    /// <exception cref="NotSupportedException">Если технология не поддерживается</exception>
    (ITradesRenderer Renderer, ITradesRenderContext Context) CreateRenderer();

    /// <summary>
    /// Создать калькулятор геометрии для ленты сделок
    /// </summary>
    /// <returns>Калькулятор геометрии</returns>
    ITradesLayoutCalculator CreateLayoutCalculator();
}
