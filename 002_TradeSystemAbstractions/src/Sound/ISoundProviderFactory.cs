namespace TradeSystem.Abstractions.Sound;

/// <summary>
/// Фабрика провайдеров звуков.
/// </summary>
public interface ISoundProviderFactory
{
    /// <summary>
    /// Возвращает подходящий провайдер для данного контекста события.
    /// </summary>
    ISoundProvider? GetProvider(SoundEventContext context);
    
    /// <summary>
    /// Регистрирует провайдер звуков.
    /// </summary>
    void Register(ISoundProvider provider);
}
