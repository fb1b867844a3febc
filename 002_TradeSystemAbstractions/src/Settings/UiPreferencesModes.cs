using System;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Режим отображения total volume в колонке Positions: в базовом или котируемом активе.
/// </summary>
public enum PositionsVolumeDisplayMode
{
    Base,
    Quote
}

/// <summary>
/// Режим отображения PnL в окне Positions.
/// Можно комбинировать флаги.
/// </summary>
[Flags]
public enum PnlDisplayMode
{
    /// <summary>
    /// None is zero and each other value is its own bit, so modes combine with |; for example
    /// Currency | Percent is 3, and no flag set shows nothing.
    /// </summary>
    None = 0,
    Currency = 1 << 0,
    Percent = 1 << 1,
    Points = 1 << 2
}

/// <summary>
/// Режим глубины стакана в окне Order Book.
/// Определяет максимальное количество уровней для отображения/throttling/обработки.
/// </summary>
public enum OrderBookDepthMode
{
    /// <summary>Без ограничений - показывать все уровни глубины</summary>
    Unlimited = 0,
    /// <summary>Средний - 10 уровней</summary>
    Medium = 1,
    /// <summary>Минимальный - 5 уровней</summary>
    Minimal = 2
}
