namespace TradeSystem.Abstractions.Navigation;

/// <summary>
/// Группа вкладок — отдельное рабочее пространство (именованная группа ячеек).
/// Пользователь может создавать несколько пространств и переключаться между ними.
/// </summary>
public interface ITab
{
    /// <summary>
    /// Уникальный идентификатор группы вкладок
    /// </summary>
    string Id { get; }
    
    /// <summary>
    /// Название группы вкладок (например, "Рабочее пространство 1")
    /// </summary>
    string Name { get; set; }
    
    /// <summary>
    /// Активное ли пространство (только одно может быть активным)
    /// </summary>
    bool IsActive { get; set; }

    /// <summary>
    /// Список панелей внутри этого Tab
    /// </summary>
    IReadOnlyList<ITabItem> Panels { get; }
}
