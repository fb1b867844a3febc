using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Запись журнала срабатываний сигнальных уровней. Создаётся UI-слоем, когда
/// <see cref="ILevelsService.SignalTriggered"/> сообщает о пересечении уровня.
/// </summary>
public sealed class SignalLevelHistoryEntry
{
    /// <summary>Идентификатор записи журнала.</summary>
    public long Id { get; set; }

    /// <summary>Каноничный ключ инструмента (<c>ILevelsService.ToInstrumentKey</c>).</summary>
    public string InstrumentKey { get; set; } = string.Empty;

    /// <summary>Срабатывший уровень.</summary>
    public decimal Price { get; set; }

    /// <summary>Направление срабатывания: «Самый верхний / Выше» или «Самый нижний / Ниже».</summary>
    public SignalLevelDirection Direction { get; set; }

    /// <summary>Время срабатывания.</summary>
    public System.DateTime TriggerTime { get; set; }

    /// <summary>Цена в момент срабатывания уровня.</summary>
    public decimal TriggerCurrentPrice { get; set; }
}
