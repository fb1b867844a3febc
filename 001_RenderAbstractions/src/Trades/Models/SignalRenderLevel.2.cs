namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Уровень для отображения торгового сигнала в Trades
/// </summary>
public readonly struct SignalRenderLevel
{
    /// <summary>
    /// Цена уровня
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// Направление: Above (сигнал вверх) или Below (сигнал вниз)
    /// </summary>
    public RenderSignalDirection Direction { get; }

    /// <summary>
    /// Активен ли уровень
    /// </summary>
    public bool IsActive { get; }

    /// <summary>
    /// Создать сигнальный уровень
    /// </summary>
    public SignalRenderLevel(decimal price, RenderSignalDirection direction, bool isActive = false)
    {
        // IsActive defaults to false, so a level built without the flag is treated as inactive.
        // Price and direction are stored unchecked.
        Price = price;
        Direction = direction;
        IsActive = isActive;
    }
}
