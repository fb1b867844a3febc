namespace Render.Abstractions.Theme;

/// <summary>
/// Хранилище пользовательских тем рендеринга
/// </summary>
public interface ICustomThemeStorage
{
    /// <summary>
    /// Загрузить пользовательские темы
    /// </summary>
    Task<IReadOnlyList<RenderThemeDefinition>> Load();

    /// <summary>
    /// Сохранить тему
    /// </summary>
    /// <param name="theme">Тема</param>
    Task Save(RenderThemeDefinition theme);

    /// <summary>
    /// Удалить тему
    /// </summary>
    /// <param name="themeId">Идентификатор темы</param>
    Task Delete(string themeId);

    /// <summary>
    /// Событие изменения набора тем
    /// </summary>
    event EventHandler ThemesChanged;
}
