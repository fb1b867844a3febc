// Stand-in for the desktop UI's sound service (ISoundService): the desktop UI is not part of this repository.
// Plays nothing: each request is written to the log.
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Sound;

namespace DesktopUi;

/// <summary>Logs each sound it is asked to play.</summary>
public sealed class LoggingSoundService(ILogger<LoggingSoundService> logger) : ISoundService
{
    public bool IsEnabled { get; set; } = true;
    public float Volume { get; set; } = 1f;

    public void Play(SoundEventContext context)
    {
        if (IsEnabled)
            logger.LogInformation("Sound: {EventType} {ExchangeId} {MarketType} {Symbol}", context.EventType, context.ExchangeId, context.MarketType, context.Symbol);
    }

    public void Play(SoundEventType eventType)
    {
        if (IsEnabled)
            logger.LogInformation("Sound: {EventType}", eventType);
    }

    public void PlayPreview(SoundEventType eventType) => logger.LogInformation("Sound preview: {EventType}", eventType);

    public void PlayFile(string filePath) => logger.LogInformation("Sound file: {FilePath}", filePath);

    public void ApplySettings(SoundSettings settings) => logger.LogInformation("Sound settings applied");
}
