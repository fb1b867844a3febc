using System;

namespace TradeSystem.Abstractions.Theme;

/// <summary>
/// Доступные темы приложения
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// Values are numbered implicitly in declaration order (Light 0, Dark 1, System 2), so
    /// inserting or reordering members changes any stored numeric value.
    /// </summary>
    Light,
    Dark,
    System
}

/// <summary>
/// Сервис для управления темами приложения
/// </summary>
public interface IThemeService
{
    /// <summary>
    /// Текущая тема
    /// </summary>
    AppTheme CurrentTheme { get; }
    
    /// <summary>
    /// Установить тему
    /// </summary>
    void SetTheme(AppTheme theme);
    
    /// <summary>
    /// Применить текущую тему
    /// </summary>
    void ApplyTheme();
    
    /// <summary>
    /// Событие изменения темы
    /// </summary>
    event EventHandler<AppTheme>? ThemeChanged;
}
