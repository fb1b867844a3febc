using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Persistence;

/// <summary>
/// Хранилище меток срабатываний ордеров для каждого инструмента.
/// Структура: exchangeId/marketType/symbol/price/{color, minQty, maxQty, totalQty, timestamps}
/// </summary>
public interface IExecutionBadgeStorage
{
    /// <summary>
    /// Инициализировать хранилище
    /// </summary>
    Task Initialize();

    /// <summary>
    /// Загрузить метки срабатываний для инструмента
    /// </summary>
    Task<IReadOnlyList<ExecutionEntry>> Load(string exchangeId, MarketType marketType, string symbol);

    /// <summary>
    /// Сохранить метку срабатывания (создать или обновить запись по цене)
    /// </summary>
    Task Save(string exchangeId, MarketType marketType, string symbol, ExecutionEntry entry);

    /// <summary>
    /// Удалить метку срабатывания для указанной цены
    /// </summary>
    Task Delete(string exchangeId, MarketType marketType, string symbol, decimal price);

    /// <summary>
    /// Удалить запись по цене
    /// </summary>
    Task DeleteByPrice(string exchangeId, MarketType marketType, string symbol, decimal price);
}
