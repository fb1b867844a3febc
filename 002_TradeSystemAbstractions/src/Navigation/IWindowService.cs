using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Navigation;

/// <summary>
/// Сервис управления созданием окон
/// </summary>
public interface IWindowService
{
    /// <summary>
    /// Открыть окно для инструмента (если уже открыто — поднять и назначить инструмент)
    /// </summary>
    string OpenInstrumentWindow(Instrument instrument);
    
    /// <summary>
    /// Открыть окно настроек
    /// </summary>
    void OpenSettingsWindow();
    
    /// <summary>
    /// Открыть окно финансового результата
    /// </summary>
    void OpenFinResWindow();
    
    /// <summary>
    /// Открыть окно истории сделок
    /// </summary>
    void OpenTradeHistoryWindow();
    
    /// <summary>
    /// Открыть окно всех ордеров
    /// </summary>
    void OpenOrdersWindow();
    
    /// <summary>
    /// Открыть окно всех позиций
    /// </summary>
    void OpenPositionsWindow();
    
    /// <summary>
    /// Открыть окно скринера
    /// </summary>
    void OpenScreenerWindow();
    
    /// <summary>
    /// Открыть инструмент в плавающей панели (вкладка не привязывается к workspace)
    /// </summary>
    void OpenInstrumentAsFloatingPanel(Instrument instrument);

    /// <summary>
    /// Заменить инструмент во вкладке, сохранив её ID и позицию в docking manager.
    /// </summary>
    void SwitchInstrumentInTab(string tabId, Instrument instrument);

    /// <summary>
    /// Получить список всех открытых вкладок со стаканом (tabId, contentId).
    /// </summary>
    IReadOnlyList<(string TabId, string ContentId)> GetOpenOrderBookTabs();
    
}

/// <summary>
/// Опция открытия скринера
/// </summary>
public enum ScreenerOpenMode
{
    /// <summary>
    /// Where the screener opens. CurrentWindow reuses the active tab, NewTab adds a tab to the
    /// active workspace, and NewWorkspace creates a separate tab group. Values may be saved in
    /// settings, so keep the existing order.
    /// </summary>
    CurrentWindow,   // В текущем окне
    NewTab,          // В новой вкладке
    NewWorkspace     // В новом рабочем пространстве
}

/// <summary>
/// Канал фильтра скринера
/// </summary>
public enum ScreenerChannel
{
    /// <summary>
    /// Colour channel that links windows to a screener filter; None means the window is not linked
    /// to any channel.
    /// </summary>
    None,
    Blue,
    Green,
    Orange,
    Purple
}
