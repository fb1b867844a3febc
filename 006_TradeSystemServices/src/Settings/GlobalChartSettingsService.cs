using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;

using c = global::OrderBookHeatMap.L;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Сервис глобальных настроек графика (синхронизация на все вкладки).
/// Делегирует хранение в <see cref="ITradingDataStorage"/>.
/// </summary>
public sealed class GlobalChartSettingsService : IGlobalChartSettingsService
{
    private readonly ITradingDataStorage _tradingDataStorage;
    private readonly ILogger<GlobalChartSettingsService> _logger;

    /// <inheritdoc />
    public event EventHandler<GlobalChartDrawingSettings>? SettingsChanged;

    /// <summary>
    /// Синхронизация для операций чтения и записи глобальных настроек графика.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    /// <summary>
    /// Инициализирует новый экземпляр <see cref="GlobalChartSettingsService"/> с указанными зависимостями.
    /// </summary>
    /// <param name="tradingDataStorage">Хранилище данных.</param>
    /// <param name="logger">Логгер.</param>
    public GlobalChartSettingsService(
        ITradingDataStorage tradingDataStorage,
        ILogger<GlobalChartSettingsService> logger)
    {
        _tradingDataStorage = tradingDataStorage;
        _logger = logger;
    }

    /// <summary>
    /// Получает настройки отображения графика.
    /// </summary>
    /// <returns>Текущие глобальные настройки отображения графика.</returns>
    public GlobalChartDrawingSettings Get() => _tradingDataStorage.CurrentData.GlobalChartDrawing;

    /// <summary>
    /// Обновляет настройки отображения графика и сохраняет их.
    /// </summary>
    /// <param name="settings">Новые настройки.</param>
    /// <returns>Задача, представляющая операцию обновления и сохранения глобальных настроек графика.</returns>
    public async Task Update(GlobalChartDrawingSettings settings)
    {
        // Update is serialised so the assignment and the save run as one step; a second call waits
        // until the first save has finished, so two stores never interleave.
        await _syncLock.WaitAsync();
        try
        {
            // Get() reads this field without taking the lock, so a reader may see the new settings
            // before they reach storage.
            _tradingDataStorage.CurrentData.GlobalChartDrawing = settings;
            await _tradingDataStorage.Save();
            _logger.LogInformation(c.hy.cri());
        }
        finally
        {
            // Released in finally so a failing Save() cannot leave the semaphore held and block
            // every later Update.
            _syncLock.Release();
        }

        // Raised after the lock is released, so handlers can call Update again without
        // deadlocking; if Save throws, no event is raised.
        SettingsChanged?.Invoke(this, settings);
    }
}
