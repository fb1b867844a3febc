namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Сервис управления глобальными настройками вида графика
/// </summary>
public interface IGlobalChartSettingsService
{
    /// <summary>
    /// Получить текущие глобальные настройки
    /// </summary>
    GlobalChartDrawingSettings Get();

    /// <summary>
    /// Обновить глобальные настройки (сохраняет и рассылает событие)
    /// </summary>
    Task Update(GlobalChartDrawingSettings settings);

    /// <summary>
    /// Событие изменения глобальных настроек
    /// </summary>
    event EventHandler<GlobalChartDrawingSettings>? SettingsChanged;
}
