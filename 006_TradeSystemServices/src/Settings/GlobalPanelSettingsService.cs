/*
 * Keeps the panel defaults held in the shared user-preferences object, persists them on update and
 * notifies listeners. Update replaces the defaults and saves under a one-slot semaphore so saves
 * run one at a time, then raises SettingsChanged after releasing the lock. RequestApplyToAll only
 * logs and raises a separate event for subscribers to act on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Application-level owner of the effective panel defaults.
/// </summary>
public sealed class GlobalPanelSettingsService : IGlobalPanelSettingsService
{
    private readonly IUserPreferencesStorage _preferencesStorage;
    private readonly ILogger<GlobalPanelSettingsService> _logger;
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public GlobalPanelSettingsService(IUserPreferencesStorage preferencesStorage,
        ILogger<GlobalPanelSettingsService> logger)
    {
        _preferencesStorage = preferencesStorage;
        _logger = logger;
    }

    public event EventHandler<GlobalPanelSettings>? SettingsChanged;
    public event EventHandler? ApplyToAllRequested;

    public GlobalPanelSettings Get() => _preferencesStorage.CurrentPreferences.PanelDefaults;

    public async Task Update(GlobalPanelSettings settings)
    {
        await _saveLock.WaitAsync();
        try
        {
            _preferencesStorage.CurrentPreferences.PanelDefaults = settings;
            await _preferencesStorage.Save();
            _logger.LogInformation("Глобальные настройки панелей сохранены");
        }
        finally
        {
            _saveLock.Release();
        }

        // Raised outside the lock, so a handler that calls Update again does not wait on itself;
        // it is not reached if Save throws.
        SettingsChanged?.Invoke(this, settings);
    }

    public void RequestApplyToAll()
    {
        _logger.LogInformation("Запрошено применение глобальных настроек ко всем панелям");
        ApplyToAllRequested?.Invoke(this, EventArgs.Empty);
    }
}
