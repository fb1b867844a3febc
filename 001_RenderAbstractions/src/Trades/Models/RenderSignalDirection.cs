namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Направление торгового сигнала
/// </summary>
public enum RenderSignalDirection
{
    /// <summary>
    /// Сигнал вверх
    /// </summary>
    Above = 0,

    /// <summary>
    /// Сигнал вниз
    /// </summary>
    Below = 1
}
