using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Abstractions.Sound;

/// <summary>
/// Сервис звуков. Воспроизводит звуки по событиям.
/// </summary>
public interface ISoundService
{
    /// <summary>
    /// Воспроизводит звук для события с контекстом.
    /// </summary>
    void Play(SoundEventContext context);
    
    /// <summary>
    /// Воспроизводит звук для события.
    /// </summary>
    void Play(SoundEventType eventType);
    
    /// <summary>
    /// Предпрослушивание звука для события.
    /// </summary>
    void PlayPreview(SoundEventType eventType);
    
    /// <summary>
    /// Прямое воспроизведение файла (минуя провайдеры).
    /// </summary>
    void PlayFile(string filePath);
    
    /// <summary>
    /// Включены ли звуки.
    /// </summary>
    bool IsEnabled { get; set; }
    
    /// <summary>
    /// Громкость звуков [0..1].
    /// </summary>
    float Volume { get; set; }
    
    /// <summary>
    /// Применяет настройки звука.
    /// </summary>
    void ApplySettings(SoundSettings settings);
}
