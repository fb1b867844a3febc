/*
 * Persists user preferences as one camelCase JSON file under the local application data folder and
 * caches them in memory after the first load. Load and Save(UserPreferences) both take a
 * single-slot semaphore, so their file access and cache updates never overlap, and the private
 * helpers assume that lock is already held. When the main file is absent, Load builds preferences
 * from separate legacy theme and language files, writes them to the main file and deletes the
 * legacy files. Save replaces the cache, writes it and raises PreferencesChanged.
 */
namespace TradeSystem.Services.Settings;

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using TradeSystem.Abstractions.Localization;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Theme;

/// <summary>
/// JSON-файл-бэкед реализация <see cref="IUserPreferencesStorage"/>.
/// </summary>
public sealed class JsonUserPreferencesStorage : IUserPreferencesStorage
{
    /// <summary>
    /// Shared by every read and write. Enums are stored as camelCase names rather than numbers, so
    /// stored values stay valid if enum members are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions serializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
        },
    };

    private readonly string settingsFilePath;
    private readonly string themeMigrationFilePath;
    private readonly string languageMigrationFilePath;
    private readonly ILogger<JsonUserPreferencesStorage> logger;
    /// <summary>
    /// A count of 1 makes this a non-reentrant async lock. Code already inside it must call
    /// SaveInternalWithoutLock rather than Save, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim ioMutex = new(1, 1);

    /// <summary>
    /// Null until a Load or Save completes. CurrentPreferences then falls back to the default
    /// without touching the disk.
    /// </summary>
    private UserPreferences? currentPreferences;

    /// <summary>
    /// Инициализирует экземпляр и определяет путь хранилища пользовательских настроек.
    /// </summary>
    /// <param name="logger">Логгер хранилища.</param>
    public JsonUserPreferencesStorage(ILogger<JsonUserPreferencesStorage> logger)
    {
        this.logger = logger;

        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            DataResources.GetSettingsFolderName());
        // Creating the folder here lets the first write proceed without checking for it; the call
        // does nothing if the folder exists.
        Directory.CreateDirectory(root);

        this.settingsFilePath = Path.Combine(root, DataResources.GetSettingsFileName());
        this.themeMigrationFilePath = Path.Combine(root, DataResources.GetThemeMigrationFileName());
        this.languageMigrationFilePath = Path.Combine(root, DataResources.GetLanguageMigrationFileName());
    }

    /// <inheritdoc/>
    public UserPreferences CurrentPreferences => this.currentPreferences ?? UserPreferences.Default;

    /// <inheritdoc/>
    public event EventHandler<UserPreferences>? PreferencesChanged;

    /// <inheritdoc/>
    public async Task<UserPreferences> Load()
    {
        await this.ioMutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // Once the cache is set, later calls skip the disk, so edits made to the file
            // afterwards are not seen by this instance.
            if (this.currentPreferences is not null)
            {
                return this.currentPreferences;
            }

            // When the main file exists, the legacy files are ignored even if they are still
            // present.
            if (File.Exists(this.settingsFilePath))
            {
                this.currentPreferences = await this.LoadFromMainFile().ConfigureAwait(false);
                return this.currentPreferences;
            }

            this.currentPreferences = await this.LoadFromLegacyMigrationFiles().ConfigureAwait(false);
            return this.currentPreferences;
        }
        finally
        {
            this.ioMutex.Release();
        }
    }

    /// <inheritdoc/>
    public async Task Save()
    {
        if (this.currentPreferences is null)
        {
            return;
        }

        // Does nothing before the first Load or Save, since there is no cached value to write.
        await this.Save(this.currentPreferences).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task Save(UserPreferences preferences)
    {
        await this.ioMutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // The cache is replaced before the write. Write errors are only logged, so readers
            // still get the new values and the event still fires.
            this.currentPreferences = preferences;
            await this.SaveInternalWithoutLock().ConfigureAwait(false);
            this.PreferencesChanged?.Invoke(this, preferences);
        }
        finally
        {
            this.ioMutex.Release();
        }
    }

    private async Task<UserPreferences> LoadFromMainFile()
    {
        try
        {
            string text = await File.ReadAllTextAsync(this.settingsFilePath).ConfigureAwait(false);
            // Deserialize returns null for a literal null document, and the default below is then
            // used. Malformed JSON or a read error throws and is caught.
            UserPreferences? value = JsonSerializer.Deserialize<UserPreferences>(text, serializerOptions);
            if (value is not null)
            {
                // Миграция для обратной совместимости: если ключ IsPinEnabled отсутствует в JSON,
                // PIN-код включается при наличии файла PIN-кода (legacy).
                bool hasPinEnabledKey = text.Contains(nameof(UserPreferences.IsPinEnabled), StringComparison.OrdinalIgnoreCase);
                // Example: a file written before the key existed contains no isPinEnabled text, so
                // the flag follows whether the PIN file sits beside it. The search ignores case,
                // so the camelCase key this class writes counts as present.
                if (!hasPinEnabledKey)
                {
                    string pinSettingsFilePath = Path.Combine(Path.GetDirectoryName(this.settingsFilePath)!, DataResources.GetPinFileName());
                    value.IsPinEnabled = File.Exists(pinSettingsFilePath);
                    this.logger.LogInformation("Миграция legacy-настроек: IsPinEnabled установлен в {IsPinEnabled} (файл PIN {PinFilePathState}).", value.IsPinEnabled, File.Exists(pinSettingsFilePath) ? "обнаружен" : "отсутствует");
                }

                this.logger.LogDebug("Настройки загружены из {SettingsFilePath}: Theme = {Theme}, Language = {Language}.", this.settingsFilePath, value.Theme, value.Language);
                return value;
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Ошибка чтения {SettingsFilePath}. Настройки сброшены в значения по умолчанию.", this.settingsFilePath);
        }

        // The default is returned but not saved, so the unreadable file stays on disk until the
        // next Save overwrites it.
        return UserPreferences.Default;
    }

    private async Task<UserPreferences> LoadFromLegacyMigrationFiles()
    {
        // Each legacy file is handled on its own, so a missing or unparsable theme file does not
        // stop the language from migrating.
        var migrated = UserPreferences.Default;
        bool hasMigratedData = false;

        if (File.Exists(this.themeMigrationFilePath))
        {
            try
            {
                string themeRaw = await File.ReadAllTextAsync(this.themeMigrationFilePath).ConfigureAwait(false);
                // Trim drops surrounding whitespace such as a trailing newline. This TryParse
                // overload is case-sensitive, and a value that fails to parse is skipped, leaving
                // the default.
                if (Enum.TryParse<AppTheme>(themeRaw.Trim(), out AppTheme theme))
                {
                    migrated.Theme = theme;
                    hasMigratedData = true;
                    this.logger.LogInformation("Настройка темы перенесена из {ThemeFilePath}: {Theme}.", this.themeMigrationFilePath, theme);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Ошибка миграции темы из {ThemeFilePath}.", this.themeMigrationFilePath);
            }
        }

        if (File.Exists(this.languageMigrationFilePath))
        {
            try
            {
                string languageRaw = await File.ReadAllTextAsync(this.languageMigrationFilePath).ConfigureAwait(false);
                if (Enum.TryParse<AppLanguage>(languageRaw.Trim(), out AppLanguage language))
                {
                    migrated.Language = language;
                    hasMigratedData = true;
                    this.logger.LogInformation("Настройка языка перенесена из {LanguageFilePath}: {Language}.", this.languageMigrationFilePath, language);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Ошибка миграции языка из {LanguageFilePath}.", this.languageMigrationFilePath);
            }
        }

        // With nothing migrated, the default is returned and no main file is written, so a new
        // instance takes this path again.
        if (!hasMigratedData)
        {
            return migrated;
        }

        // The field must be set first because SaveInternalWithoutLock serializes the field, not a
        // parameter.
        this.currentPreferences = migrated;
        await this.SaveInternalWithoutLock().ConfigureAwait(false);
        this.CleanupLegacyMigrationFiles();
        return migrated;
    }

    private async Task SaveInternalWithoutLock()
    {
        try
        {
            // Exceptions are logged and swallowed, so callers cannot tell whether the file was
            // written.
            string json = JsonSerializer.Serialize(this.currentPreferences, serializerOptions);
            await File.WriteAllTextAsync(this.settingsFilePath, json).ConfigureAwait(false);
            this.logger.LogDebug("Настройки сохранены в {SettingsFilePath}: Theme = {Theme}, Language = {Language}.", this.settingsFilePath, this.currentPreferences!.Theme, this.currentPreferences.Language);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Ошибка сохранения {SettingsFilePath}.", this.settingsFilePath);
        }
    }

    /// <summary>
    /// Удаляет legacy-файлы миграции пользовательских настроек после успешной интеграции в settings.json.
    /// </summary>
    private void CleanupLegacyMigrationFiles()
    {
        // One try covers both deletions, so a failure on the theme file skips the language file.
        // Leftover files are ignored by Load once the main file exists.
        try
        {
            if (File.Exists(this.themeMigrationFilePath))
            {
                File.Delete(this.themeMigrationFilePath);
                this.logger.LogInformation("Legacy-файл миграции темы удалён: {ThemeFilePath}.", this.themeMigrationFilePath);
            }

            if (File.Exists(this.languageMigrationFilePath))
            {
                File.Delete(this.languageMigrationFilePath);
                this.logger.LogInformation("Legacy-файл миграции языка удалён: {LanguageFilePath}.", this.languageMigrationFilePath);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Не удалось удалить legacy-файлы миграции пользовательских настроек.");
        }
    }
}
