using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Workspace;

/// <summary>
/// Абстракция для чтения и сохранения раскладки рабочего пространства.
/// </summary>
public interface IWorkspaceLayoutService
{
    /// <summary>Прочитать текущую сохранённую раскладку.</summary>
    Task<WorkspaceLayout> Load();
    /// <summary>Сохранить раскладку.</summary>
    Task Save(WorkspaceLayout layout);
}
