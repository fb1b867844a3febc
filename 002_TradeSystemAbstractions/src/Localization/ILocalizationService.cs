namespace TradeSystem.Abstractions.Localization;

/// <summary>
/// Language enum.
/// </summary>
public enum AppLanguage
{
    /// <summary>
    /// Enum values may be stored in settings, so reordering these members changes the meaning of
    /// persisted values.
    /// </summary>
    Russian,
    /// <summary>
    /// A new language needs a matching string for every key that GetString resolves.
    /// </summary>
    English
}

/// <summary>
/// Localization service.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Текущий язык.
    /// </summary>
    AppLanguage CurrentLanguage { get; }

    /// <summary>
    /// Событие изменения языка.
    /// </summary>
    event EventHandler<AppLanguage> LanguageChanged;

    /// <summary>
    /// Изменить язык приложения.
    /// </summary>
    /// <param name="language">Новый язык.</param>
    void SetLanguage(AppLanguage language);

    /// <summary>
    /// Применить текущий язык ко всем окнам.
    /// Вызывается при инициализации для установки языка из настроек.
    /// </summary>
    void ApplyLanguage();

    /// <summary>
    /// Получить локализованную строку по ключу.
    /// </summary>
    /// <param name="key">Ключ строки.</param>
    /// <returns>Локализованная строка.</returns>
    string GetString(string key);
}
