/*
 * Stores hotkey settings as indented camelCase JSON in a file under the local application data
 * folder, and keeps the last loaded or saved settings in memory. Load reads the file only once and
 * caches the result. It returns defaults when the file is missing, holds JSON null, or cannot be
 * read. On a successful read it first applies the schema upgrade, then checks bindings the file
 * does not mention against those it does. Save replaces the cache, writes the file and raises
 * SettingsChanged. One semaphore makes Load and Save run one at a time.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Settings;

/// <summary>
/// JSON-файл в <c>%LocalAppData%\OuterCapital\Hotkeys\hotkeys.json</c>.
/// Не требует WPF — работает даже в тестовых окружениях.
/// </summary>
public sealed class JsonHotkeyStorage : IHotkeyStorage
{
    /// <summary>
    /// Used for reading and writing the whole file and for single bindings during migration, so
    /// changing it changes how existing files are read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Enum'ы пишем строками — устойчивее к переименованиям/расширениям enum'ов.
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string _path;
    private readonly ILogger<JsonHotkeyStorage> _logger;
    /// <summary>
    /// One permit, so at most one Load or Save body, including its file I/O, runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first Load or Save finishes; after that Load returns it without touching the
    /// file.
    /// </summary>
    private HotkeySettings? _current;

    /// Возвращает снимок текущих горячих клавиш.
    public HotkeySettings CurrentSettings => _current ?? HotkeySettings.Default;
    /// <summary>
    /// Raised inside the gate after every Save with the instance passed in, even when the write
    /// failed and was only logged.
    /// </summary>
    public event EventHandler<HotkeySettings>? SettingsChanged;

    public JsonHotkeyStorage(ILogger<JsonHotkeyStorage> logger)
    {
        _logger = logger;
        // The directory is created here, so the later writes in SaveInternal need not create it.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SettingsSerializer.DataDirName);
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, SettingsSerializer.HotkeysFileName);
    }

    public async Task<HotkeySettings> Load()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A cached value wins, so changes made to the file on disk after the first Load are
            // not picked up.
            if (_current is not null)
                return _current;

            if (File.Exists(_path))
            {
                _current = await LoadInternal().ConfigureAwait(false);
            }
            else
            {
                // Defaults stay in memory only; nothing is written until Save is called.
                _current = HotkeySettings.Default;
            }

            return _current;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task Save(HotkeySettings settings)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Set before writing, because SaveInternal serializes _current rather than its
            // argument.
            _current = settings;
            await SaveInternal().ConfigureAwait(false);
            SettingsChanged?.Invoke(this, settings);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HotkeySettings> LoadInternal()
    {
        try
        {
            var json = await File.ReadAllTextAsync(_path).ConfigureAwait(false);
            // Deserialize yields null for a literal null document, which maps to defaults.
            var loaded = JsonSerializer.Deserialize<HotkeySettings>(json, Options);
            if (loaded is null)
                return HotkeySettings.Default;

            // Внутренний апгрейд схемы: v2 -> v3 добавляет chart.chartScrollToEnd без сброса пользовательских биндингов.
            MigrateV2ToV3(loaded, json);
            // Runs after the version upgrade on the same JSON text, so bindings copied by the
            // upgrade take part in the conflict check.
            MergeMissingBindings(loaded, json);
            _logger.LogDebug("Hotkeys loaded from {Path}", _path);
            return loaded;
        }
        catch (Exception ex)
        {
            // Any failure, such as malformed JSON or an I/O error, falls back to defaults, and
            // that fallback is cached by Load.
            _logger.LogError(ex, "Failed to load hotkeys from {Path}, falling back to defaults", _path);
        }

        return HotkeySettings.Default;
    }

    /// <summary>
    /// Для привязок, которых ещё нет в JSON (добавлены после его создания), сбрасывает те,
    /// что конфликтуют с сохранёнными пользователем.
    /// Не перезаписывает файл сразу — изменения сохранятся при следующем Save.
    /// </summary>
    private void MergeMissingBindings(HotkeySettings loaded, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Despite the name, this list gets every HotkeyBinding property of each section, each
            // flagged as present in the file or not.
            var missing = new List<MissingBinding>();

            CollectMissing(loaded.Workspace, "workspace", Scope.Workspace, root, missing);
            CollectMissing(loaded.Chart, "chart", Scope.Chart, root, missing);
            CollectMissing(loaded.OrderBook, "orderBook", Scope.OrderBookTrading, root, missing);
            // Order book and trading share one scope, so a combo used in one of them blocks a new
            // binding with the same combo in the other.
            CollectMissing(loaded.Trading, "trading", Scope.OrderBookTrading, root, missing);

            // Отдельные наборы комбинаций на каждый scope,
            // чтобы конфликт с существующей привязкой можно было проверить до записи.
            var sets = new ConflictSets
            {
                Global = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                Chart = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                OrderBook = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            };

            // Сначала привязки из сохранённого файла — existing bindings учитываем первыми.
            foreach (var item in missing)
            {
                // First pass: only bindings the file contains fill the sets, so user choices take
                // priority over newly added defaults.
                if (!item.PresentInJson) continue;
                var binding = (HotkeyBinding)item.Property.GetValue(item.Owner)!;
                if (!binding.IsAssigned) continue;

                var combo = FormatCombo(binding);
                AssignInScope(item.Scope, combo, ref sets);
            }

            // Second pass: defaults that were absent from the file are checked against those sets
            // and against each other, in property order.
            foreach (var item in missing)
            {
                if (item.PresentInJson) continue;
                var binding = (HotkeyBinding)item.Property.GetValue(item.Owner)!;
                if (!binding.IsAssigned) continue;

                var combo = FormatCombo(binding);
                if (ConflictsInScope(item.Scope, combo, ref sets))
                {
                    // Биндинг удалён из вывода — явный clear (сброс на IsAssigned: false) не конфликтует.
                    item.Property.SetValue(item.Owner, new HotkeyBinding());
                    _logger.LogInformation(
                        "Hotkeys migration: dropped conflicting new binding for {Property} ({Combo})",
                        item.Property.Name, binding.DisplayText);
                    continue;
                }
                AssignInScope(item.Scope, combo, ref sets);
            }
        }
        catch (Exception ex)
        {
            // A failure partway through leaves bindings already reset as they are and keeps the
            // rest.
            _logger.LogWarning(ex, "Failed to merge missing hotkey bindings");
        }
    }

    private static void CollectMissing(object settings, string propName, Scope scope, JsonElement root, List<MissingBinding> outList)
    {
        JsonElement? section = root.TryGetProperty(propName, out var s) ? s : (JsonElement?)null;
        foreach (var prop in settings.GetType().GetProperties())
        {
            if (prop.PropertyType != typeof(HotkeyBinding)) continue;
            // Converts the property name to the camelCase key the serializer writes, e.g.
            // ChartFullscreen becomes chartFullscreen.
            var json = $"{char.ToLowerInvariant(prop.Name[0])}{prop.Name[1..]}";
            // With no section in the file, every property of that section counts as absent.
            var present = section.HasValue && section.Value.TryGetProperty(json, out _);
            outList.Add(new MissingBinding(settings, prop, present, scope));
        }
    }

    private static string FormatCombo(HotkeyBinding binding)
    {
        if (!binding.IsAssigned) return string.Empty;
        // Стабильный порядок модификаторов — по алфавиту, независимо от порядка в JSON.
        var parts = binding.Modifiers.Select(NormalizeToken).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        parts.Add(NormalizeToken(binding.Key));
        return string.Join("+", parts);
    }

    private static string NormalizeToken(string value)
    {
        // Collapses aliases so that Control and ctrl, or Cmd and Meta and Win, compare equal.
        return value.ToLowerInvariant() switch
        {
            "ctrl" or "control" => "ctrl",
            "shift" => "shift",
            "alt" => "alt",
            "win" or "meta" or "cmd" => "win",
            _ => value.ToLowerInvariant(),
        };
    }

    private static bool ConflictsInScope(Scope scope, string combo, ref ConflictSets sets)
    {
        // Global holds workspace combos, which clash with a binding in any scope.
        if (sets.Global.Contains(combo)) return true;
        return scope switch
        {
            Scope.Workspace => sets.Chart.Contains(combo) || sets.OrderBook.Contains(combo),
            Scope.Chart => sets.Chart.Contains(combo),
            Scope.OrderBookTrading => sets.OrderBook.Contains(combo),
            _ => false,
        };
    }

    private static void AssignInScope(Scope scope, string combo, ref ConflictSets sets)
    {
        switch (scope)
        {
            // Workspace combos go into Global, which ConflictsInScope checks for every scope.
            case Scope.Workspace: sets.Global.Add(combo); break;
            case Scope.Chart: sets.Chart.Add(combo); break;
            case Scope.OrderBookTrading: sets.OrderBook.Add(combo); break;
        }
    }

    // Version 2 -> 3 добавляет горячую клавишу chart.chartScrollToEnd (End). Не сбрасываем всё
    // подряд, чтобы не уничтожать пользовательские биндинги, — только переносим назначенные биндинги.
    private void MigrateV2ToV3(HotkeySettings loaded, string json)
    {
        // Files already at version 3 or above are left as they are.
        if (loaded.Version >= 3)
            return;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("workspace", out var chartElem))
            {
                // Without that section only the version number is raised.
                loaded.Version = 3;
                return;
            }

            void read(string name, Action<HotkeyBinding> apply)
            {
                if (!chartElem.TryGetProperty(name, out var bound)) return;
                var binding = JsonSerializer.Deserialize<HotkeyBinding>(bound.GetRawText(), Options);
                // Only assigned bindings override what the deserializer produced, so unassigned or
                // missing entries keep the loaded values.
                if (binding is { IsAssigned: true }) apply(binding);
            }

            read("chartFullscreen", b => loaded.Chart.ChartFullscreen = b);
            read("chartScrollToEnd", b => loaded.Chart.ChartScrollToEnd = b);
            read("chartScrollToStart", b => loaded.Chart.ChartScrollToStart = b);

            // Reached only if nothing threw; on an exception the version stays below 3.
            loaded.Version = 3;
            _logger.LogInformation(
                "Hotkeys migrated to schema version {Version}; new ChartScrollToEnd binding merged", loaded.Version, 3);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to migrate hotkeys from v2; falling back to defaults");
        }
    }

    private async Task SaveInternal()
    {
        try
        {
            var json = JsonSerializer.Serialize(_current, Options);
            // Replaces the entire file contents; errors are logged and not passed to the caller.
            await File.WriteAllTextAsync(_path, json).ConfigureAwait(false);
            _logger.LogDebug("Hotkeys saved to {Path}", _path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write hotkeys to {Path}", _path);
        }
    }

    /// <summary>
    /// Ties a binding property to the object that owns it, records whether the file had it, and
    /// gives its conflict scope.
    /// </summary>
    private readonly record struct MissingBinding(
        object Owner,
        System.Reflection.PropertyInfo Property,
        bool PresentInJson,
        Scope Scope);

    private enum Scope { Workspace, Chart, OrderBookTrading }

    /// <summary>
    /// The three sets are reference types, so passing this struct by ref only avoids copying its
    /// fields.
    /// </summary>
    private struct ConflictSets
    {
        public HashSet<string> Global;
        public HashSet<string> Chart;
        public HashSet<string> OrderBook;
    }
}
