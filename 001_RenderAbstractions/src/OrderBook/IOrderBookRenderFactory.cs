namespace Render.Abstractions.OrderBook;

/// <summary>
/// Фабрика для создания рендереров стакана.
/// Выбирает конкретную реализацию (AvaloniaUI, WinForms и т.д.).
/// </summary>
public interface IOrderBookRenderFactory
{
    /// <summary>
    /// Создать рендерер и контекст для типа RenderingTechnology из настроек
    /// </summary>
    /// <returns>Кортеж с рендерером и контекстом</returns>
    /// <exception cref="NotSupportedException">Если технология не поддерживается</exception>
    (IOrderBookRenderer Renderer, IOrderBookRenderContext Context) CreateRenderer();

    /// <summary>
    /// Создать калькулятор лэйаута стакана
    /// </summary>
    /// <returns>Калькулятор лэйаута</returns>
    IOrderBookLayoutCalculator CreateLayoutCalculator();
}
