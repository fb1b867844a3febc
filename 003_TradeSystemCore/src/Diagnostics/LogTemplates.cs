/*
 * String constants that serve as log message templates, grouped into one static class for demo
 * mode and one for the trading-data store and the migration of old files. Names in braces are
 * named placeholders. The summary on each constant lists them in the order they appear in the
 * text, and callers must supply values in that order. The constants hold only text, so changing a
 * placeholder name or its position also means changing every call that passes values for it.
 */
namespace TradeSystem.Core.Diagnostics;

/// <summary>
/// Шаблоны логов демо-режима.
/// </summary>
public static class Demo
{
    /// <summary>{FilePath}</summary>
    public const string DemoPersistenceActive = "Демо-режим: торговые данные хранятся отдельно в {FilePath}";
}

/// <summary>
/// Шаблоны логов хранилища торговых данных (trading_data.json) и миграции старых файлов.
/// </summary>
public static class Storage
{
    /// <summary>{FilePath}, {FavoritesCount}, {MultipliersCount}</summary>
    public const string TradingDataLoaded = "Торговые данные загружены из {FilePath}: избранное {FavoritesCount}, множители {MultipliersCount}";

    /// <summary>{FilePath}</summary>
    public const string TradingDataLoadFailed = "Ошибка загрузки торговых данных из {FilePath} — используются значения по умолчанию";

    /// <summary>{FilePath}, {FavoritesCount}, {MultipliersCount}</summary>
    public const string TradingDataSaved = "Торговые данные сохранены в {FilePath}: избранное {FavoritesCount}, множители {MultipliersCount}";

    /// <summary>{FilePath}</summary>
    public const string TradingDataSaveFailed = "Ошибка сохранения торговых данных в {FilePath}";

    /// <summary>{Count}, {FilePath}</summary>
    public const string LegacyFavoritesMigrated = "Перенесено {Count} избранных инструментов из {FilePath}";

    /// <summary>{FilePath}</summary>
    public const string LegacyFavoritesMigrationFailed = "Ошибка миграции избранного из {FilePath}";

    /// <summary>{FilePath}</summary>
    public const string LegacyFavoritesFileDeleted = "Удалён старый файл избранного {FilePath}";

    /// <summary>{FilePath}</summary>
    public const string LegacyVariationHelperFileDeleted = "Удалён старый файл множителей шага цены {FilePath}";

    /// <summary>
    /// Unlike the other Storage templates, this one has no placeholders and no summary, so callers
    /// pass no message values and the text names neither a file nor a count.
    /// </summary>
    public const string LegacyFilesDeleteFailed = "Ошибка удаления старых файлов после миграции";

    /// <summary>{Count}, {FilePath}</summary>
    public const string VariationHelperDataMigrated = "Перенесено {Count} множителей шага цены из {FilePath}";

    /// <summary>{FilePath}</summary>
    public const string VariationHelperDataMigrationFailed = "Ошибка миграции множителей шага цены из {FilePath}";
}
