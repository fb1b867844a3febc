using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Хранилище настроек скринера
/// </summary>
public interface IScreenerSettingsStorage
{
    /// <summary>
    /// Loads the saved screener settings.
    /// </summary>
    Task<ScreenerSettings> Load();
    /// <summary>
    /// Replaces the stored settings with the whole object.
    /// </summary>
    Task Save(ScreenerSettings settings);
}
