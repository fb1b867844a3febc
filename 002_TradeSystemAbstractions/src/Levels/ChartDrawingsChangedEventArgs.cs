using System;

namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Аргументы события <see cref="ILevelsService.DrawingsChanged"/>: изменение сохранённого
/// набора графических элементов торгового графика выбранного инструмента. Подписчики
/// (окна открытых графиков) используют <see cref="Initiator"/>, чтобы не применять собственное
/// изменение повторно.
/// </summary>
public sealed class ChartDrawingsChangedEventArgs : EventArgs
{
    /// <summary>Ключ инструмента.</summary>
    public string InstrumentKey { get; }

    /// <summary>Сериализованный набор графических элементов либо <c>null</c>, если набор сброшен.</summary>
    public string? DrawingsJson { get; }

    /// <summary>Источник изменения (тот же, что передаётся в <see cref="ILevelsService.SetChartDrawings"/>).</summary>
    public object? Initiator { get; }

    public ChartDrawingsChangedEventArgs(string instrumentKey, string? drawingsJson, object? initiator)
    {
        // A null key throws; a null drawingsJson is allowed and means the set was reset.
        InstrumentKey = instrumentKey ?? throw new ArgumentNullException(nameof(instrumentKey));
        DrawingsJson = drawingsJson;
        Initiator = initiator;
    }
}
