using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Папка торговых данных: %LocalAppData%\TradeSystem\tradingData\Live или \Demo,
/// так что демо-режим не перезаписывает данные реального.
/// </summary>
public sealed class PersistencePathResolver : IPersistencePathResolver
{
    public PersistencePathResolver(bool isDemoActive = false)
    {
        IsDemoActive = isDemoActive;
    }

    public bool IsDemoActive { get; }

    /// <summary>
    /// Creates the folder if needed, because the storages write their files straight into it.
    /// </summary>
    public string GetTradingDataFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Constants.Settings.FolderNameTradeSystem,
            "tradingData",
            IsDemoActive ? "Demo" : "Live");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
