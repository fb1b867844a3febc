using TradeSystem.Core.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.PositionStream;

/// <summary>
/// Сервис потоков данных о позициях
/// </summary>
public interface IPositionStreamService
{
    /// <summary>
    /// Подписка на обновления позиции для указанного инструмента
    /// </summary>
    /// <param name="instrument">Инструмент</param>
    IObservable<IPosition> SubscribePosition(Instrument instrument);
    
    /// <summary>
    /// Подписка на обновления всех позиций
    /// </summary>
    IObservable<IPosition> SubscribeAllPositions();
    
    /// <summary>
    /// Поддерживает ли сервис позиции
    /// </summary>
    bool SupportsPositions { get; }
    
}
