namespace TradeSystem.Services.Persistence;

/// <summary>
/// Папка данных приложения в %LocalAppData% и файл базы бейджей исполнений.
/// </summary>
public static class AppInfo
{
    public const string DataDirectoryName = "TradeSystem";
    public const string DatabaseFileName = "execution_badges.db";
}
