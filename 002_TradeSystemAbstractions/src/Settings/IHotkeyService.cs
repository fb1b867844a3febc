namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Сервис управления горячими клавишами: загрузка, сохранение и проверка совпадения входящих нажатий.
/// </summary>
public interface IHotkeyService
{
    /// <summary>
    /// Инициализировать сервис (загрузить настройки из хранилища).
    /// </summary>
    Task Initialize();

    /// <summary>
    /// Получить текущие настройки горячих клавиш.
    /// </summary>
    HotkeySettings GetCurrentSettings();

    /// <summary>
    /// Сохранить настройки горячих клавиш.
    /// </summary>
    Task SaveSettings(HotkeySettings settings);

    /// <summary>
    /// Проверить, совпадает ли хотя бы одна клавиша привязки с нажатой клавишей и модификаторами.
    /// </summary>
    bool IsMatch(HotkeyBinding binding, string pressedKey, IReadOnlyList<string> pressedModifiers);

    /// <summary>
    /// Проверить, что нажатая клавиша входит в набор привязок окна стакана или торговых действий.
    /// </summary>
    bool IsOrderBookOrTradingHotkey(string pressedKey, IReadOnlyList<string> pressedModifiers);

    /// <summary>
    /// Raised after SaveSettings so that open windows reload their bindings without a restart; the
    /// argument holds the new settings.
    /// </summary>
    event EventHandler<HotkeySettings>? SettingsChanged;
}
