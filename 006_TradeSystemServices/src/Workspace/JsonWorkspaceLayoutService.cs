/*
 * Saves the workspace layout as indented JSON in one file under the local application data folder
 * and reads it back, with a one-slot semaphore keeping Load and Save from overlapping. Reading
 * goes through a type-info modifier that builds layout objects without running constructors and
 * writes get-only auto-properties straight into their backing fields. Load turns a missing or
 * unreadable file into null, while Save lets write errors reach the caller.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Workspace;

namespace TradeSystem.Services.Workspace;

/// <summary>
/// Персистенция раскладки рабочего пространства в JSON-файл.
/// Путь: %LocalAppData%\TradeSystem\workspace_layout.json.
/// Нет файла или он не читается — Load возвращает null (раскладка не восстанавливается).
/// </summary>
public sealed class JsonWorkspaceLayoutService : IWorkspaceLayoutService
{
    private readonly string _filePath;
    private readonly ILogger<JsonWorkspaceLayoutService> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// The layout types are immutable, with several constructors and get-only properties; they are
    /// read back by filling the properties of an uninitialized instance, so every saved value
    /// returns as written.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { FillGetOnlyProperties }
        }
    };

    public JsonWorkspaceLayoutService(ILogger<JsonWorkspaceLayoutService> logger)
    {
        _logger = logger;

        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");

        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "workspace_layout.json");
    }

    public async Task<WorkspaceLayout> Load()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
            {
                _logger.LogDebug("Файл раскладки не найден: {Path}", _filePath);
                // Null here means no saved layout, despite the non-nullable return type; callers
                // must check for it.
                return null!;
            }

            string json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
            // A file holding JSON null also gives null.
            var layout = JsonSerializer.Deserialize<WorkspaceLayout>(json, _jsonOptions);
            _logger.LogDebug("Раскладка загружена: {Path}", _filePath);
            return layout!;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка загрузки раскладки — раскладка не восстанавливается.");
            return null!;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task Save(WorkspaceLayout layout)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            string json = JsonSerializer.Serialize(layout, _jsonOptions);
            await File.WriteAllTextAsync(_filePath, json).ConfigureAwait(false);
            _logger.LogDebug("Раскладка сохранена: {Path}", _filePath);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static void FillGetOnlyProperties(JsonTypeInfo typeInfo)
    {
        // Only object contracts of types in the layout's own namespace are changed; all other
        // types keep the default behaviour.
        if (typeInfo.Kind != JsonTypeInfoKind.Object
            || typeInfo.Type.Namespace != typeof(WorkspaceLayout).Namespace)
        {
            return;
        }

        var type = typeInfo.Type;
        // The instance starts with every field zeroed and no initializer or constructor run, so a
        // property missing from the JSON stays at its default.
        typeInfo.CreateObject = () => RuntimeHelpers.GetUninitializedObject(type);

        foreach (var property in typeInfo.Properties)
        {
            if (property.Set != null || property.Name == null)
            {
                continue;
            }

            // The CLR property is looked up by the JSON name, which matches only while no naming
            // policy or JsonPropertyName renames it.
            var clrProperty = type.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
            var backingField = clrProperty == null
                ? null
                : type.GetField($"<{clrProperty.Name}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            // A get-only property without an auto-property backing field, such as a computed one,
            // gets no setter and is not read back.
            if (backingField != null)
            {
                // The setter writes through reflection, bypassing any checks the constructors
                // make.
                property.Set = (target, value) => backingField.SetValue(target, value);
            }
        }
    }
}
