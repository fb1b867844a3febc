namespace TradeSystem.Services.Settings
{
    /// <summary>
    /// Имена папок и файлов настроек.
    /// </summary>
    public static class Constants
    {
        public static class Settings
        {
            /// <summary>Единый файл торговых данных (избранное, множители шага цены, ...).</summary>
            public const string TradingDataFile = "trading_data.json";

            /// <summary>Папка приложения в %LocalAppData%.</summary>
            public const string FolderNameTradeSystem = "TradeSystem";

            /// <summary>Старый файл избранного (мигрируется в trading_data.json).</summary>
            public const string FavoritesFile = "favorites.json";

            /// <summary>Старый файл множителей шага цены (мигрируется в trading_data.json).</summary>
            public const string VariationHelperFile = "variation_helper.json";
        }
    }

    /// <summary>
    /// Папка и файл настроек истории сделок.
    /// </summary>
    public static class AppConstants
    {
        public const string FolderName = "TradeSystem";
        public const string TradeHistorySettingsFileName = "trade_history_settings.json";
    }

    /// <summary>
    /// Тексты логов хранилищ настроек.
    /// </summary>
    public static class LogMessages
    {
        public const string FailedToLoadTradeHistorySettings = "Ошибка загрузки настроек истории сделок — используются значения по умолчанию.";
        public const string FailedToSaveTradeHistorySettings = "Не удалось сохранить настройки истории сделок.";
    }

    /// <summary>
    /// Папка и файлы пользовательских настроек (и старые файлы, из которых они мигрируются).
    /// </summary>
    public static class DataResources
    {
        public static string GetSettingsFolderName() => "TradeSystem";
        public static string GetSettingsFileName() => "user_preferences.json";
        public static string GetThemeMigrationFileName() => "theme.txt";
        public static string GetLanguageMigrationFileName() => "language.txt";
        public static string GetPinFileName() => "pin.dat";
    }

    /// <summary>
    /// Папка и файл горячих клавиш.
    /// </summary>
    public static class SettingsSerializer
    {
        public const string DataDirName = "TradeSystem";
        public const string HotkeysFileName = "hotkeys.json";
    }
}
