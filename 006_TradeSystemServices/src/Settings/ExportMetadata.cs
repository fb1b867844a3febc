using System.Collections.Generic;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Метаданные экспортируемого файла настроек — помогают при импорте понять источник.
/// </summary>
public sealed class ExportMetadata
{
    /// <summary>Версия формата экспорта.</summary>
    public int Version { get; set; }

    /// <summary>UTC момент экспорта.</summary>
    public System.DateTime ExportedAtUtc { get; set; }

    /// <summary>Версия приложения на момент экспорта.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>Имена включённых файлов настроек.</summary>
    public List<string> Files { get; set; } = new();
}
