using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Записи истории сработавших сигнальных уровней
/// </summary>
public interface ISignalLevelHistoryStorage
{
    /// <summary>
    /// Инициализировать хранилище (создать БД и таблицы)
    /// </summary>
    Task Initialize();

    /// <summary>
    /// Добавить запись о срабатывании сигнального уровня
    /// </summary>
    Task AddEntry(SignalLevelHistoryEntry entry);

    /// <summary>
    /// Получить последние N записей для инструмента, отсортированных по времени срабатывания (новые первые)
    /// </summary>
    Task<IReadOnlyList<SignalLevelHistoryEntry>> GetRecent(string instrumentKey, int maxCount = 100);

    /// <summary>
    /// Удалить запись по идентификатору
    /// </summary>
    Task DeleteEntry(long id);

    /// <summary>
    /// Очистить всю историю для инструмента
    /// </summary>
    Task ClearAll(string instrumentKey);

    /// <summary>
    /// Атомарно зарезервировать срабатывание уровня (thread-safe дедупликация).
    /// Возвращает true, если триггер зарезервирован (уровень свободен).
    /// </summary>
    bool TryReserveTrigger(string instrumentKey, decimal price, SignalLevelDirection direction);

    /// <summary>
    /// Сбросить дедупликацию для конкретного уровня (после удаления).
    /// </summary>
    void ResetDeduplication(string instrumentKey, decimal price);

    /// <summary>
    /// Сбросить дедупликацию для всех уровней инструмента (после очистки).
    /// </summary>
    void ResetDeduplication(string instrumentKey);
}
