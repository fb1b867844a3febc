using System;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Интерфейс для сервиса настроек пользователя (LocalAppData)
/// </summary>
public interface IUserPreferencesStorage
{
    /// <summary>
    /// Загрузить настройки пользователя
    /// </summary>
    Task<UserPreferences> Load();
    
    /// <summary>
    /// Текущие настройки
    /// </summary>
    UserPreferences CurrentPreferences { get; }
    
    /// <summary>
    /// Сохранить настройки
    /// </summary>
    Task Save();
    
    /// <summary>
    /// Сохранить конкретный объект настроек
    /// </summary>
    Task Save(UserPreferences preferences);
    
    /// <summary>
    /// Событие при изменении настроек
    /// </summary>
    event EventHandler<UserPreferences>? PreferencesChanged;
}
