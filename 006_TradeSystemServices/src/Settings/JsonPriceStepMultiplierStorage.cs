using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Хранилище множителей шага цены для биржевых инструментов, которые Алор возвращает без корректных метаданных 
/// (например, MCX-серебро отдаёт min_price_step=1.00 вместо 0.0015).
/// 
/// Делегирует чтение/запись в существующий <see cref="ITradingDataStorage"/>, чтобы все данные приложения хранились 
/// в едином trading_data.json — никаких отдельных файлов и путей к userdata из библиотек.
/// 
/// Multiplier=1 (дефолт) — шаг из брокера применяется без изменений. 
/// Multiplier>1 — каждый шаг цены увеличивается в N раз (например 10 вместо 0.0015).
/// </summary>
public sealed class JsonPriceStepMultiplierStorage(
    ITradingDataStorage tradingDataStorage,
    ILogger<JsonPriceStepMultiplierStorage> logger) : IPriceStepMultiplierStorage
{
    private Dictionary<string, int>? _cache;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<int> GetMultiplier(string instrumentKey)
    {
        await EnsureLoaded();
        // A stored value below MinMultiplier is read back as MinMultiplier, and an unknown key
        // also gives MinMultiplier, so callers always get at least 1.
        return _cache != null && _cache.TryGetValue(instrumentKey, out int m) ? Math.Max(MinMultiplier, m) : MinMultiplier;
    }

    public async Task SaveMultiplier(string instrumentKey, int multiplier)
    {
        await _lock.WaitAsync();

        try
        {
            // Load under the same lock as the write so a concurrent first load cannot replace the
            // cache after this update.
            await EnsureLoadedNoLock();

            // Zero or negative input is stored as 1, e.g. SaveMultiplier("X", 0) persists 1.
            int clamped = Math.Max(MinMultiplier, multiplier);
            _cache![instrumentKey] = clamped;

            await PersistNoLock();
            
            logger.LogDebug(@"PriceStepMultipliers сохранён: {Multiplier} для {InstrumentKey}", clamped, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task EnsureLoaded()
    {
        // Fast path without the lock; EnsureLoadedNoLock checks again under the lock so only one
        // load fills the cache.
        if (_cache != null) return;

        await _lock.WaitAsync();
        
        try { await EnsureLoadedNoLock(); }
        finally { _lock.Release(); }
    }

    private async Task EnsureLoadedNoLock()
    {
        if (_cache != null) return;

        TradingData data = await tradingDataStorage.Load();
        // Copy so later edits to the cache do not change the loaded TradingData object.
        _cache = new Dictionary<string, int>(data.PriceStepMultipliers);
        
        logger.LogDebug(@"PriceStepMultipliers загружен: {Count} инструментов", _cache.Count);
    }

    private async Task PersistNoLock()
    {
        // Start from the shared current data so other sections of the file are written back
        // unchanged; only the multipliers are replaced.
        TradingData data = tradingDataStorage.CurrentData;
        // A fresh copy is handed over so the stored data does not share the cache dictionary.
        data.PriceStepMultipliers = new(_cache!);
        await tradingDataStorage.Save(data);
        
        logger.LogDebug(@"PriceStepMultipliers записан в trading_data.json ({Count} инструментов)", _cache!.Count);
    }

    public const int MinMultiplier = 1;
}
