using System;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Аргументы события <see cref="ILevelsService.SignalTriggered"/>: цена пересекла
/// сохранённый сигнальный уровень. <see cref="InstrumentKey"/> — каноничный ключ инструмента
/// (<see cref="ILevelsService.ToInstrumentKey"/>), <see cref="Price"/> — срабатывший уровень,
/// <see cref="Direction"/> — «Самый верхний / Выше» (<see cref="SignalLevelDirection.Above"/>,
/// последняя цена >= уровня) или «Самый нижний / Ниже» (<see cref="SignalLevelDirection.Below"/>,
/// последняя цена <= уровня), <see cref="CurrentPrice"/> — цена в момент срабатывания.
/// </summary>
public sealed class SignalTriggeredEventArgs : EventArgs
{
    public string InstrumentKey { get; }
    public decimal Price { get; }
    public SignalLevelDirection Direction { get; }
    public decimal CurrentPrice { get; }

    public SignalTriggeredEventArgs(string instrumentKey, decimal price, SignalLevelDirection direction, decimal currentPrice)
    {
        // No null checks here, unlike the other level event args; InstrumentKey is stored as
        // given.
        InstrumentKey = instrumentKey;
        Price = price;
        Direction = direction;
        CurrentPrice = currentPrice;
    }
}
