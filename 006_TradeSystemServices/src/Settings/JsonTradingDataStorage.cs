/*
 * Keeps one cached trading-data record (favourite instruments and price-step multipliers) and
 * persists it as a single indented camelCase JSON file. The first Load reads that file. If the
 * file is absent, Load instead builds the record from two legacy files in LocalApplicationData,
 * writes the new file, and deletes the legacy files. Load and Save(TradingData) both take the same
 * single-slot semaphore, so cache reads, file writes and migration never overlap. Read, write and
 * delete failures are logged rather than thrown, so callers always get a record back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TradeSystem.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Settings;

/// <summary>
/// JSON-реализация хранилища данных торговли.
/// Хранит избранные инструменты и множители цен в JSON файле с поддержкой миграции.
/// </summary>
public sealed class JsonTradingDataStorage : ITradingDataStorage
{
    private readonly string _filePath;
    private readonly string _oldFavoritesFilePath;
    private readonly string _oldMultipliersFilePath;
    private readonly ILogger<JsonTradingDataStorage> _logger;
    /// <summary>
    /// Single-permit and non-reentrant: a method holding it must not await Load or
    /// Save(TradingData), or it waits on itself.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first Load or Save; after that it is set for the object's lifetime, even when
    /// Load fell back to a default.
    /// </summary>
    private TradingData? _cachedData;
    /// <summary>
    /// Property names and enum values are written in camelCase. Dictionary keys are left as-is
    /// because no DictionaryKeyPolicy is set, so multiplier keys round-trip unchanged. Reading is
    /// case-sensitive, so legacy files must also use camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Текущие торговые данные.
    /// </summary>
    public TradingData CurrentData => _cachedData ?? TradingData.Default;

    /// <summary>
    /// Событие изменения торговых данных.
    /// </summary>
    public event EventHandler<TradingData>? DataChanged;

    /// <summary>
    /// Создаёт новый экземпляр JsonTradingDataStorage.
    /// </summary>
    /// <param name="logger">Логгер</param>
    /// <param name="pathResolver">Резолвер путей для данных торговли</param>
    public JsonTradingDataStorage(ILogger<JsonTradingDataStorage> logger, IPersistencePathResolver pathResolver)
    {
        _logger = logger;

        var baseFolder = pathResolver.GetTradingDataFolder();
        _filePath = Path.Combine(baseFolder, Constants.Settings.TradingDataFile);

        // Пути для старых файлов в LocalAppData.
        var appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Legacy locations are built from LocalApplicationData directly and do not depend on the
        // path resolver, so migration looks in the same place in demo mode.
        var tradeSystemFolder = Path.Combine(appDataBase, Constants.Settings.FolderNameTradeSystem);
        _oldFavoritesFilePath = Path.Combine(tradeSystemFolder, Constants.Settings.FavoritesFile);
        _oldMultipliersFilePath = Path.Combine(tradeSystemFolder, Constants.Settings.VariationHelperFile);

        if (pathResolver.IsDemoActive)
        {
            _logger.LogInformation(Core.Diagnostics.Demo.DemoPersistenceActive, _filePath);
        }
    }

    /// <summary>
    /// Загружает торговые данные из хранилища.
    /// </summary>
    public async Task<TradingData> Load()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Once cached, the file is never re-read, so changes made to it by another process are
            // not seen.
            if (_cachedData is not null)
                return _cachedData;

            // The new file wins whenever it exists, even if it fails to parse; legacy files are
            // consulted only when it is absent.
            if (File.Exists(_filePath))
            {
                // A corrupt or null file yields a default record that is still cached here, so
                // later Loads return that default without retrying the file.
                _cachedData = await LoadFromFile().ConfigureAwait(false);
            }
            else
            {
                _cachedData = await CreateFromLegacyFiles().ConfigureAwait(false);
            }

            return _cachedData;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Сохраняет торговые данные в хранилище.
    /// </summary>
    public async Task Save()
    {
        // Reads the cache without taking the lock and does nothing before the first Load or Save,
        // so it never writes defaults to disk.
        if (_cachedData is not null)
        {
            await Save(_cachedData).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Сохраняет указанные торговые данные в хранилище.
    /// </summary>
    public async Task Save(TradingData data)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The cache is replaced before the write. SaveToFile logs failures instead of
            // throwing, so the cache update and DataChanged happen even when the disk write
            // failed.
            _cachedData = data;
            await SaveToFile().ConfigureAwait(false);
            // Raised while the lock is still held, so a handler that synchronously blocks on Load
            // or Save would wait on this same lock.
            DataChanged?.Invoke(this, data);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<TradingData> LoadFromFile()
    {
        try
        {
            var json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
            // Deserialize returns null for the literal JSON null, which falls through to the
            // default record like a parse error does.
            var data = JsonSerializer.Deserialize<TradingData>(json, JsonOptions);
            if (data is not null)
            {
                _logger.LogDebug(Core.Diagnostics.Storage.TradingDataLoaded,
                    _filePath, data.Favorites.Count, data.PriceStepMultipliers.Count);
                return data;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Core.Diagnostics.Storage.TradingDataLoadFailed, _filePath);
        }
        return TradingData.Default;
    }

    private async Task<TradingData> CreateFromLegacyFiles()
    {
        // Each legacy file is migrated independently, so a missing or broken favourites file does
        // not stop the multipliers from being migrated.
        var data = TradingData.Default;
        var changed = false;

        // Миграция избранных инструментов
        if (File.Exists(_oldFavoritesFilePath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(_oldFavoritesFilePath).ConfigureAwait(false);
                var dto = JsonSerializer.Deserialize<FavoritesDto>(json, JsonOptions);
                // A file whose instruments list is missing or null leaves favourites at their
                // default and does not count as a change.
                if (dto?.Instruments != null)
                {
                    data.Favorites = dto.Instruments.Select(i => new FavoriteInstrument
                    {
                        ExchangeId = i.ExchangeId,
                        Symbol = i.Symbol,
                        MarketType = i.MarketType
                    }).ToList();
                    changed = true;
                    _logger.LogInformation(Core.Diagnostics.Storage.LegacyFavoritesMigrated,
                        data.Favorites.Count, _oldFavoritesFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, Core.Diagnostics.Storage.LegacyFavoritesMigrationFailed, _oldFavoritesFilePath);
            }
        }

        // Миграция множителей цен
        if (File.Exists(_oldMultipliersFilePath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(_oldMultipliersFilePath).ConfigureAwait(false);
                var dto = JsonSerializer.Deserialize<VariationHelperDataDto>(json, JsonOptions);
                if (dto?.Multipliers != null)
                {
                    // Copies the legacy dictionary into a fresh instance rather than keeping the
                    // deserialized one.
                    data.PriceStepMultipliers = new Dictionary<string, int>(dto.Multipliers);
                    changed = true;
                    _logger.LogInformation(Core.Diagnostics.Storage.VariationHelperDataMigrated,
                        data.PriceStepMultipliers.Count, _oldMultipliersFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, Core.Diagnostics.Storage.VariationHelperDataMigrationFailed, _oldMultipliersFilePath);
            }
        }

        // Сохраняем объединённые данные, если были миграции
        if (changed)
        {
            // SaveToFile serialises _cachedData rather than a parameter, so the cache must be
            // assigned before the write. The legacy files are deleted only when the new file exists
            // after this save, since a failed save is only logged.
            _cachedData = data;
            await SaveToFile().ConfigureAwait(false);

            // Удаляем старые файлы после миграции
            if (File.Exists(_filePath))
                DeleteLegacyFiles();
        }

        // When neither legacy file yields data, nothing is written, so the next process start
        // attempts migration again.
        return data;
    }

    private void DeleteLegacyFiles()
    {
        // Both deletions share one try block: if deleting the favourites file throws, the
        // multipliers file is left in place until a later successful migration.
        try
        {
            if (File.Exists(_oldFavoritesFilePath))
            {
                File.Delete(_oldFavoritesFilePath);
                _logger.LogInformation(Core.Diagnostics.Storage.LegacyFavoritesFileDeleted, _oldFavoritesFilePath);
            }

            if (File.Exists(_oldMultipliersFilePath))
            {
                File.Delete(_oldMultipliersFilePath);
                _logger.LogInformation(Core.Diagnostics.Storage.LegacyVariationHelperFileDeleted, _oldMultipliersFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Core.Diagnostics.Storage.LegacyFilesDeleteFailed);
        }
    }

    /// <summary>
    /// Serialises _cachedData, so callers must assign the cache first and hold _lock. Both callers
    /// do this: Save holds the lock directly, and CreateFromLegacyFiles runs inside Load.
    /// </summary>
    private async Task SaveToFile()
    {
        try
        {
            var json = JsonSerializer.Serialize(_cachedData, JsonOptions);
            await File.WriteAllTextAsync(_filePath, json).ConfigureAwait(false);
            _logger.LogDebug(Core.Diagnostics.Storage.TradingDataSaved,
                _filePath, _cachedData!.Favorites.Count, _cachedData.PriceStepMultipliers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Core.Diagnostics.Storage.TradingDataSaveFailed, _filePath);
        }
    }

    /// <summary>
    /// Shape of the legacy favourites file: an object with an instruments array of exchangeId,
    /// symbol and marketType strings.
    /// </summary>
    private sealed class FavoritesDto
    {
        public List<FavoriteItemDto> Instruments { get; set; } = [];
    }

    private sealed class FavoriteItemDto
    {
        public string ExchangeId { get; set; } = string.Empty;
        public string Symbol { get; set; } = string.Empty;
        public string MarketType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Shape of the legacy multipliers file: an object whose multipliers map goes from string key
    /// to integer, copied verbatim into PriceStepMultipliers.
    /// </summary>
    private sealed class VariationHelperDataDto
    {
        public Dictionary<string, int> Multipliers { get; set; } = [];
    }
}
