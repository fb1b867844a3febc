using System;
using System.Collections.Generic;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Результат импорта настроек: успех/ошибка, счётчики, metadata и путь к автобэкапу.
/// </summary>
public sealed class ImportResult
{
    /// <summary>Успешно ли выполнен импорт.</summary>
    public bool Success { get; set; }

    /// <summary>Сообщение об ошибке при неуспехе; <c>null</c> при успехе.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Версия формата импортированного файла.</summary>
    public int ExportVersion { get; set; }

    /// <summary>Момент создания экспортного файла (UTC).</summary>
    public DateTime ExportedAt { get; set; }

    /// <summary>Путь к автобэкапу текущих настроек до импорта.</summary>
    public string? BackupPath { get; set; }

    /// <summary>Имена файлов, которые успешно импортированы.</summary>
    public List<string> ImportedFiles { get; set; } = new();

    /// <summary>Имена файлов, которые не удалось применить (например, повреждён JSON).</summary>
    public List<string> FailedFiles { get; set; } = new();
}
