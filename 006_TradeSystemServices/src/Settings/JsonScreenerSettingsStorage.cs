/*
 * Stores screener settings as indented camelCase JSON in a fixed file under the user's local
 * application data folder. Load and Save share one semaphore, so a read never overlaps a write
 * within this instance. Both methods swallow exceptions. Load falls back to a fresh
 * ScreenerSettings when the file is missing, unreadable or deserializes to null, and Save only
 * logs the failure. The constructor creates the directory up front, so writes need no folder
 * check.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Персистенция настроек скринера (пресеты + активный выбор) в JSON-файл.
/// Путь: %LocalAppData%\TradeSystem\screener_settings.json — не требует прав администратора.
/// Явный async-lock исключает гонки при параллельной записи.
/// </summary>
public sealed class JsonScreenerSettingsStorage : IScreenerSettingsStorage
{
    private readonly string _filePath;
    private readonly ILogger<JsonScreenerSettingsStorage> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Shared by Load and Save so the file is read back with the same naming it was written with;
    /// enums are stored as camelCase strings rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public JsonScreenerSettingsStorage(ILogger<JsonScreenerSettingsStorage> logger)
    {
        _logger = logger;

        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");

        // Does nothing when the folder already exists.
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "screener_settings.json");
    }

    public async Task<ScreenerSettings> Load()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
            {
                _logger.LogDebug("Файл настроек скринера не найден — используются дефолты.");
                return new ScreenerSettings();
            }

            string json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
            var loaded = JsonSerializer.Deserialize<ScreenerSettings>(json, _jsonOptions);

            // A file holding the JSON literal null deserializes to null instead of throwing.
            if (loaded is null)
            {
                _logger.LogWarning("Ошибка десериализации — используются дефолты.");
                return new ScreenerSettings();
            }

            _logger.LogDebug("Загружен файл настроек скринера.");
            return loaded;
        }
        catch (Exception ex)
        {
            // Any read or parse error, such as malformed JSON, ends here, so callers never see an
            // exception and simply get defaults.
            _logger.LogWarning(ex, "Ошибка загрузки — используются дефолты.");
            return new ScreenerSettings();
        }
        finally
        {
            // Released in finally so a failed read cannot leave the lock held and block every
            // later call.
            _lock.Release();
        }
    }

    public async Task Save(ScreenerSettings settings)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            string json = JsonSerializer.Serialize(settings, _jsonOptions);
            // Overwrites the whole file; if this throws, the catch only logs, so the caller cannot
            // tell the save was lost.
            await File.WriteAllTextAsync(_filePath, json).ConfigureAwait(false);
            _logger.LogDebug("Файл настроек скринера сохранён.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось сохранить настройки скринера.");
        }
        finally
        {
            _lock.Release();
        }
    }
}
