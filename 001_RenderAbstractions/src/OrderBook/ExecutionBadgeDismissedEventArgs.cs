namespace Render.Abstractions.OrderBook;

/// <summary>
/// Событие закрытия/скрытия значка исполнений кликом по его крестику.
/// </summary>
public sealed class ExecutionBadgeDismissedEventArgs : EventArgs
{
    /// <summary>
    /// Цена уровня, где был закрыт значок исполнений.
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// The price identifies which badge was closed, because badges are keyed by their price level.
    /// </summary>
    public ExecutionBadgeDismissedEventArgs(decimal price)
    {
        Price = price;
    }
} // ExecutionBadgeDismissedEventArgs
