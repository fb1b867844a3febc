namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Сторона сделки (покупка или продажа)
/// </summary>
public enum TradeSide
{
    /// <summary>
    /// Покупка
    /// </summary>
    Buy,

    /// <summary>
    /// Продажа
    /// </summary>
    Sell
}
