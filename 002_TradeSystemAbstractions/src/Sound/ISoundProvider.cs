namespace TradeSystem.Abstractions.Sound;

/// <summary>
/// Провайдер звуков. Возвращает путь к файлу для события.
/// </summary>
public interface ISoundProvider
{
    /// <summary>
    /// Возвращает путь к звуковому файлу или null, если звук не найден.
    /// </summary>
    string? GetSoundPath(SoundEventContext context);
    
    /// <summary>
    /// Проверяет, поддерживает ли провайдер данное событие.
    /// </summary>
    bool Supports(SoundEventContext context);
    
    /// <summary>
    /// Приоритет провайдера. Чем выше — тем раньше вызывается.
    /// </summary>
    int Priority { get; }
}
