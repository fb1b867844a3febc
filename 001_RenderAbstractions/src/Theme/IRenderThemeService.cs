using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.Theme;

/// <summary>
/// Сервис тем рендеринга: выбор темы, предпросмотр и пользовательские темы
/// </summary>
public interface IRenderThemeService
{
    /// <summary>
    /// Текущая тема рендеринга
    /// </summary>
    RenderThemeDefinition CurrentRenderTheme { get; }

    /// <summary>
    /// Доступные темы рендеринга
    /// </summary>
    IReadOnlyList<RenderThemeDefinition> AvailableRenderThemes { get; }

    /// <summary>
    /// Событие смены темы рендеринга
    /// </summary>
    event EventHandler<RenderThemeDefinition> RenderThemeChanged;

    /// <summary>
    /// Событие изменения списка доступных тем
    /// </summary>
    event EventHandler AvailableRenderThemesChanged;

    /// <summary>
    /// Установить тему рендеринга
    /// </summary>
    /// <param name="themeId">Идентификатор темы</param>
    void SetRenderTheme(string themeId);

    /// <summary>
    /// Активен ли режим предпросмотра
    /// </summary>
    bool IsInPreview { get; }

    /// <summary>
    /// Начать предпросмотр
    /// </summary>
    void BeginPreview();

    /// <summary>
    /// Обновить цветовую схему предпросмотра
    /// </summary>
    /// <param name="scheme">Цветовая схема</param>
    void UpdatePreviewScheme(OrderBookColorScheme scheme);

    /// <summary>
    /// Сохранить результат предпросмотра как тему
    /// </summary>
    /// <param name="name">Название темы</param>
    /// <param name="finalScheme">Итоговая цветовая схема</param>
    /// <param name="existingId">Идентификатор существующей темы</param>
    Task<RenderThemeDefinition> CommitPreviewAsync(string name, OrderBookColorScheme finalScheme, string existingId);

    /// <summary>
    /// Отменить предпросмотр
    /// </summary>
    void CancelPreview();

    /// <summary>
    /// Удалить пользовательскую тему
    /// </summary>
    /// <param name="themeId">Идентификатор темы</param>
    Task DeleteCustomThemeAsync(string themeId);
}
