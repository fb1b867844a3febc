namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Хранилище настроек горячих клавиш.
/// </summary>
public interface IHotkeyStorage
{
    /// <summary>
    /// Last loaded or saved settings, kept so callers can read them without awaiting Load.
    /// </summary>
    HotkeySettings CurrentSettings { get; }
    Task<HotkeySettings> Load();
    Task Save(HotkeySettings settings);
    /// <summary>
    /// Raised after Save with the settings that were stored.
    /// </summary>
    event EventHandler<HotkeySettings>? SettingsChanged;
}
