namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Позиция графика по отношению к таблице стакана заявок в окне лент.
/// </summary>
public enum ChartPosition
{
    /// <summary>Таблица стакана располагается над графиком.</summary>
    Below,
    
    /// <summary>Таблица стакана располагается под графиком.</summary>
    Above
}
