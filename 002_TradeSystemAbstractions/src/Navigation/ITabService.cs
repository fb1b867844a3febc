using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Navigation;

/// <summary>
/// Сервис управления вкладками инструментов и пространствами вкладок.
/// </summary>
public interface ITabService
{
    /// <summary>
    /// Все открытые вкладки
    /// </summary>
    IReadOnlyList<ITabItem> Tabs { get; }

    /// <summary>
    /// Активная вкладка
    /// </summary>
    ITabItem? ActiveTab { get; }

    /// <summary>
    /// Событие открытия Tab
    /// </summary>
    event EventHandler<ITabItem>? TabOpened;
    /// <summary>
    /// Событие закрытия Tab
    /// </summary>
    event EventHandler<ITabItem>? TabClosed;
    /// <summary>
    /// Событие изменения активной вкладки
    /// </summary>
    event EventHandler<ITabItem>? ActiveTabChanged;

    /// <summary>
    /// Событие назначения инструмента на Tab
    /// </summary>
    event EventHandler<ITabItem>? InstrumentAssigned;

    /// <summary>
    /// Создать пустой Tab в текущем рабочем пространстве
    /// </summary>
    string CreateEmptyTab();

    /// <summary>
    /// Создать пустой Tab с указанным ID (для восстановления)
    /// </summary>
    /// <param name="tabId">ID таба</param>
    /// <returns>ID созданного таба</returns>
    string CreateTabWithId(string tabId);

    /// <summary>
    /// Назначить инструмент на Tab
    /// </summary>
    void AssignInstrument(string tabId, Instrument instrument);

    /// <summary>
    /// Назначить график инструмента на Tab
    /// </summary>
    void AssignChart(string tabId, Instrument instrument);

    /// <summary>
    /// Закрыть Tab
    /// </summary>
    void CloseTab(string tabId);

    /// <summary>
    /// Установить активный Tab
    /// </summary>
    void SelectTab(string tabId);

    /// <summary>
    /// Найти Tab по ContentId контента
    /// </summary>
    ITabItem? FindTabByContentId(string contentId);

    /// <summary>
    /// Получить все вкладки инструментов
    /// </summary>
    IReadOnlyList<ITabItem> GetAllInstrumentTabs();
    
    /// <summary>
    /// Список пространств вкладок (рабочих областей). Каждое пространство содержит
    /// свой набор вкладок.
    /// </summary>
    IReadOnlyList<ITab> TabGroups { get; }
    
    /// <summary>
    /// Активное пространство вкладок. Только в одном пространстве одновременно.
    /// </summary>
    ITab ActiveTabGroup { get; }
    
    /// <summary>
    /// Создать новое пространство вкладок
    /// </summary>
    string CreateTabGroup(string name);
    
    /// <summary>
    /// Создать новое пространство вкладок с указанным ID (для восстановления)
    /// </summary>
    string CreateTabGroupWithId(string tabGroupId, string name);
    
    /// <summary>
    /// Переключиться на пространство вкладок
    /// </summary>
    void SwitchToTabGroup(string tabGroupId);
    
    /// <summary>
    /// Закрыть пространство вкладок
    /// </summary>
    void CloseTabGroup(string tabGroupId);
    
    /// <summary>
    /// Переименовать пространство вкладок
    /// </summary>
    void RenameTabGroup(string tabGroupId, string newName);

    /// <summary>
    /// Событие переключения на другое пространство вкладок
    /// </summary>
    event EventHandler<ITab>? TabGroupSwitched;
}

/// <summary>
/// Тип контента окна
/// </summary>
public enum TabContentType
{
    /// <summary>
    /// The kind of content a window shows. Only OrderBook and Chart are tied to a specific
    /// instrument: they are the targets of AssignInstrument and AssignChart. The remaining values
    /// are account-wide or market-wide views that need no instrument, which matches the separate
    /// open methods in IWindowService. These values may be persisted when tab layouts are restored
    /// by id through CreateTabWithId, so appending new members is safer than reordering or removing
    /// existing ones.
    /// </summary>
    OrderBook,      // Стакан
    Chart,          // График
    Screener,       // Скринер
    FinRes,         // Финансовый результат
    Trades,         // Окно сделок (лент)
    Orders,         // Все ордера
    Positions       // Все позиции
}
