using Render.Abstractions.Common;

namespace Render.Abstractions.Cluster;

/// <summary>
/// Фабрика для создания рендереров кластерного хитмапа.
/// Выбирает конкретную реализацию (AvaloniaUI, WinForms и т.д.).
/// </summary>
public interface IClusterRenderFactory
{
    /// <summary>
    /// Создать рендерер и контекст для типа RenderingTechnology из настроек
    /// </summary>
    /// <returns>Кортеж с рендерером и контекстом</returns>
    /// <exception cref="NotSupportedException">Если технология не поддерживается</exception>
    (IClusterRenderer Renderer, IClusterRenderContext Context) CreateRenderer();
}
