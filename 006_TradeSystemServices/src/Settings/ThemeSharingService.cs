/*
 * Exports theme definitions as indented, camelCase JSON files with the .tstheme extension, and
 * imports such a file back into custom-theme storage. Export turns each theme name into a safe
 * file base, picks a base not used in this call or already on disk, and writes the file; a theme
 * that fails is logged and left out of the count. Import reads and deserializes one file, replaces
 * a blank or built-in ID with a new GUID, adds a suffix on a name clash only when the ID is new,
 * and saves a non-built-in copy. Both paths share the same static serializer options.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Render.Abstractions.Theme;

namespace TradeSystem.Services.Settings;

/// <summary>
/// 主题共享服务：负责将自定义主题导出为 .tstheme 文件，
/// 以及从 .tstheme 文件中导入主题到主题管理。
/// </summary>
public sealed class ThemeSharingService
{
    /// <summary>
    /// .tstheme 文件扩展名
    /// </summary>
    public const string ThemeFileExtension = ".tstheme";

    /// <summary>
    /// Source of the existing themes used for clash checks on import, and where each imported theme
    /// is saved.
    /// </summary>
    private readonly ICustomThemeStorage _storage;
    private readonly ILogger<ThemeSharingService> _logger;

    /// <summary>
    /// JSON 序列化选项：人类可读的格式化输出
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ThemeSharingService(ICustomThemeStorage storage, ILogger<ThemeSharingService> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    /// <summary>
    /// 将指定主题导出为 .tstheme JSON 文件到指定目录。
    /// 文件名默认为主题名称（仅保留安全字符），重名时自动追加后缀。
    /// </summary>
    /// <param name="themes">要导出的主题列表</param>
    /// <param name="folder">导出目标目录</param>
    /// <returns>导出结果（成功数量）</returns>
    public async Task<int> ExportThemes(IReadOnlyList<RenderThemeDefinition> themes, string folder)
    {
        // This sits outside the per-theme try, so an unusable folder fails the whole call instead
        // of each theme.
        Directory.CreateDirectory(folder);
        var successCount = 0;
        // Case-insensitive, so themes named "Dark" and "dark" get different files even where the
        // file system ignores case.
        var usedBaseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var theme in themes)
        {
            try
            {
                // 清理和安全化文件名
                var fileBase = SanitizeFileName(theme.Name);
                // Invalid characters become '_' rather than being removed, so this fallback
                // applies only to names that are empty or all whitespace.
                if (string.IsNullOrWhiteSpace(fileBase)) fileBase = "主题";

                var fileName = UniqueFileName(folder, fileBase, usedBaseNames);
                var filePath = Path.Combine(folder, fileName);

                var json = JsonSerializer.Serialize(theme, _jsonOptions);
                await File.WriteAllTextAsync(filePath, json).ConfigureAwait(false);

                // A base is recorded only after its write succeeds, so a failed write leaves that
                // base free for a later theme.
                usedBaseNames.Add(Path.GetFileNameWithoutExtension(fileName));
                successCount++;

                _logger.LogInformation("主题已导出: {Name} → {Path}", theme.Name, filePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "导出主题 '{Name}' 失败", theme.Name);
            }
        }

        // Number of files written; failures show only in the log.
        return successCount;
    }

    /// <summary>
    /// 判断指定文件是否为 .tstheme 主题文件
    /// </summary>
    public static bool IsThemeFile(string filePath)
    {
        // Checks the extension alone, ignoring case, so "x.TSTHEME" qualifies whatever its
        // content.
        return string.Equals(Path.GetExtension(filePath), ThemeFileExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 从 .tstheme 文件导入主题。
    /// 如果已存在同名主题，则自动添加后缀以避免冲突。
    /// </summary>
    /// <param name="filePath">.tstheme 文件路径</param>
    /// <returns>导入结果</returns>
    public async Task<ThemeImportResult> ImportThemeFromFile(string filePath)
    {
        try
        {
            var json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
            var theme = JsonSerializer.Deserialize<RenderThemeDefinition>(json, _jsonOptions);

            // A file holding the JSON literal null deserializes to null; this failure carries no
            // error message.
            if (theme == null || string.IsNullOrWhiteSpace(theme.Name))
            {
                _logger.LogWarning("主题文件解析失败: {Path}", filePath);
                return ThemeImportResult.Fail(null);
            }

            // 获取现有主题
            var existingThemes = await _storage.Load().ConfigureAwait(false);

            // ID 为空或与内置主题相同时重新生成
            var themeId = theme.Id;
            // Stops an imported file from taking the ID of the light or dark built-in theme.
            if (string.IsNullOrWhiteSpace(themeId)
                || themeId == RenderThemeDefinition.LightId
                || themeId == RenderThemeDefinition.DarkId)
            {
                themeId = Guid.NewGuid().ToString("N");
            }

            // 检查是否已存在相同 ID 的主题
            var existing = existingThemes.Any(t => t.Id == themeId);

            // 生成不冲突的名称
            var importedName = theme.Name.Trim();
            // When the ID already exists, the name is kept as-is, so re-importing a theme does not
            // gain a suffix.
            if (!existing)
            {
                // 新主题：名称冲突时追加后缀
                importedName = UniqueName(importedName,
                    existingThemes.Select(t => t.Name));
            }

            // Only Id, Name, IsBuiltIn and OrderBook are copied; any other property read from the
            // file is dropped.
            var importedTheme = new RenderThemeDefinition
            {
                Id = themeId,
                Name = importedName,
                IsBuiltIn = false,
                OrderBook = theme.OrderBook
            };

            await _storage.Save(importedTheme).ConfigureAwait(false);

            _logger.LogInformation(
                "导入主题: {Name} (ID={Id}). 已有同名: {Exists}",
                importedName, importedTheme.Id, existing);

            return ThemeImportResult.Ok(importedName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "从 {Path} 导入主题失败", filePath);
            // Any exception, including malformed JSON or an unreadable file, ends here with its
            // message.
            return ThemeImportResult.Fail(ex.Message);
        }
    }

    // ======================== helpers ========================

    /// <summary>
    /// 清理文件名中非法字符
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Each invalid character maps to '_' one for one; trimming comes after, so surrounding
        // spaces are removed.
        var safe = new string(name.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        return safe.Trim();
    }

    /// <summary>
    /// 生成不重复的后缀文件名
    /// </summary>
    private static string UniqueFileName(string folder, string baseName, HashSet<string> usedBaseNames)
    {
        var candidate = baseName;
        var suffix = 2;

        // Example: base "Dark" with Dark.tstheme on disk and "Dark_2" used earlier in this call
        // tries Dark, then Dark_2, and returns Dark_3.tstheme.
        while (usedBaseNames.Contains(candidate) || File.Exists(Path.Combine(folder, candidate + ThemeFileExtension)))
        {
            candidate = $"{baseName}_{suffix}";
            suffix++;
        }

        return candidate + ThemeFileExtension;
    }

    /// <summary>
    /// 生成不重复的显示名称（用于导入时冲突处理）
    /// </summary>
    private static string UniqueName(string baseName, IEnumerable<string> existingNames)
    {
        // Case-insensitive: with "Blue" and "Blue_2" stored, importing "blue" yields "blue_3".
        var set = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        if (!set.Contains(baseName)) return baseName;

        var suffix = 2;
        string candidate;
        do
        {
            candidate = $"{baseName}_{suffix}";
            suffix++;
        } while (set.Contains(candidate));

        return candidate;
    }
}

/// <summary>
/// 主题导入结果
/// </summary>
public sealed class ThemeImportResult
{
    public bool Success { get; private set; }
    public string? ThemeName { get; private set; }
    public string? ErrorMessage { get; private set; }

    public static ThemeImportResult Ok(string name) => new()
    {
        Success = true,
        ThemeName = name
    };

    /// <summary>
    /// The error defaults to null, as in the parse-failure path.
    /// </summary>
    public static ThemeImportResult Fail(string? error = null) => new()
    {
        Success = false,
        ErrorMessage = error
    };
}
