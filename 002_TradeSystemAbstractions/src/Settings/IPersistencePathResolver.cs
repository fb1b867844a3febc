namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Сервис для разрешения путей сохранения данных.
/// Данные размещаются в подпапке, соответствующей текущему окружению (Live/Demo),
/// что исключает перезапись данных.
/// </summary>
public interface IPersistencePathResolver
{
    /// <summary>
    /// Получить путь к папке tradingData с учётом текущего окружения.
    /// </summary>
    /// <returns>Путь к соответствующей подпапке tradingData</returns>
    string GetTradingDataFolder();

    /// <summary>
    /// Текущий режим окружения.
    /// </summary>
    bool IsDemoActive { get; }
}
