using Render.Abstractions.Pnl.Models;

namespace Render.Abstractions.Pnl;

/// <summary>
/// Фабрика для создания рендереров панели PnL.
/// </summary>
public interface IPnlRenderFactory
{
    /// <summary>
    /// Создать рендерер и контекст
    /// </summary>
    /// <returns>Кортеж с рендерером и контекстом</returns>
    (IPnlRenderer Renderer, IPnlRenderContext Context) CreateRenderer();

    /// <summary>
    /// Создать рендерер и контекст с заданной цветовой схемой
    /// </summary>
    /// <param name="colorScheme">Цветовая схема</param>
    /// <returns>Кортеж с рендерером и контекстом</returns>
    (IPnlRenderer Renderer, IPnlRenderContext Context) CreateRenderer(PnlColorScheme colorScheme);
}
