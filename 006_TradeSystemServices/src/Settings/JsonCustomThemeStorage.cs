/*
 * Stores custom render themes as one indented JSON list in a file under the local application data
 * folder. Every public operation takes the same one-slot semaphore and works through the NoLock
 * helpers, so the read-modify-write of Save or Delete cannot interleave with another call.
 * ThemesChanged is raised after the semaphore is released.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Render.Abstractions.Theme;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Пользовательские темы рендеринга в JSON-файле %LocalAppData%\TradeSystem\custom_themes.json.
/// Save заменяет тему с тем же Id или добавляет новую; после Save и Delete поднимается ThemesChanged.
/// </summary>
public sealed class JsonCustomThemeStorage : ICustomThemeStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _filePath;
    private readonly ILogger<JsonCustomThemeStorage> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public event EventHandler? ThemesChanged;

    public JsonCustomThemeStorage(ILogger<JsonCustomThemeStorage> logger)
    {
        _logger = logger;
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "custom_themes.json");
    }

    public async Task<IReadOnlyList<RenderThemeDefinition>> Load()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await LoadNoLock().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task Save(RenderThemeDefinition theme)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // LoadNoLock is used because the semaphore is already held and SemaphoreSlim is not
            // reentrant; calling Load here would wait forever.
            var themes = await LoadNoLock().ConfigureAwait(false);
            // Removing and then appending replaces a theme with the same Id and moves it to the
            // end of the list.
            themes.RemoveAll(t => t.Id == theme.Id);
            themes.Add(theme);
            await PersistNoLock(themes).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        // Raised outside the semaphore, so a handler may call Load without blocking.
        ThemesChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task Delete(string themeId)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var themes = await LoadNoLock().ConfigureAwait(false);
            // When no theme has the Id, nothing is written and the event is not raised; the
            // finally block still releases the semaphore.
            if (themes.RemoveAll(t => t.Id == themeId) == 0)
                return;
            await PersistNoLock(themes).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        ThemesChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task<List<RenderThemeDefinition>> LoadNoLock()
    {
        if (!File.Exists(_filePath))
            return new List<RenderThemeDefinition>();

        try
        {
            var json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
            // A file holding JSON null also yields an empty list.
            return JsonSerializer.Deserialize<List<RenderThemeDefinition>>(json, JsonOptions) ?? new List<RenderThemeDefinition>();
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and treated as having no themes.
            _logger.LogWarning(ex, "Ошибка загрузки пользовательских тем из {Path}", _filePath);
            return new List<RenderThemeDefinition>();
        }
    }

    private async Task PersistNoLock(List<RenderThemeDefinition> themes)
    {
        var json = JsonSerializer.Serialize(themes, JsonOptions);
        await File.WriteAllTextAsync(_filePath, json).ConfigureAwait(false);
        _logger.LogDebug("Пользовательские темы сохранены: {Count}", themes.Count);
    }
}
