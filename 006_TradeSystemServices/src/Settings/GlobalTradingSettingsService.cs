/*
 * Keeps the global trading settings held in the shared trading-data object. Get reads them from
 * the storage's current data, and Update assigns the new value and saves while holding a one-slot
 * semaphore, then raises SettingsChanged once the lock is released.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Settings;

public sealed class GlobalTradingSettingsService : IGlobalTradingSettingsService
{
    private readonly ITradingDataStorage _tradingDataStorage;
    private readonly ILogger<GlobalTradingSettingsService> _logger;
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public GlobalTradingSettingsService(ITradingDataStorage tradingDataStorage,
        ILogger<GlobalTradingSettingsService> logger)
    {
        _tradingDataStorage = tradingDataStorage;
        _logger = logger;
    }

    public event EventHandler<GlobalTradingSettings>? SettingsChanged;

    public GlobalTradingSettings Get() => _tradingDataStorage.CurrentData.GlobalTrading;

    public async Task Update(GlobalTradingSettings settings)
    {
        await _saveLock.WaitAsync();
        try
        {
            _tradingDataStorage.CurrentData.GlobalTrading = settings;
            await _tradingDataStorage.Save();
            _logger.LogInformation("Глобальные торговые настройки сохранены");
        }
        finally
        {
            _saveLock.Release();
        }

        // Not reached when Save throws, so subscribers only hear of settings whose save did not
        // fail.
        SettingsChanged?.Invoke(this, settings);
    }
}
