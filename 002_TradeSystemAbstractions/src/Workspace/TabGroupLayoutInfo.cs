using System.Collections.Generic;

namespace TradeSystem.Abstractions.Workspace
{
    /// <summary>
    /// Информация о layout группы вкладок (для сохранения в DX-навигации).
    /// </summary>
    public sealed class TabGroupLayoutInfo
    {
        /// <summary>
        /// Уникальный идентификатор группы вкладок для сохранения состояния в Docking.
        /// </summary>
        public string TabGroupId { get; }

        /// <summary>
        /// Название группы вкладок.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Вкладки, входящие в группу.
        /// </summary>
        public IReadOnlyList<TabLayoutInfo> Panels { get; }

        /// <summary>
        /// XML-содержимое layout группы вкладок.
        /// </summary>
        public string? DockLayoutXml { get; }

        /// <summary>
        /// Активна ли эта группа (содержит активную вкладку).
        /// </summary>
        public bool IsActive { get; }

        /// <summary>
        /// Stores the panels list by reference, so the caller must not mutate it after the layout
        /// is built. Nothing here validates the ID: a null or duplicate TabGroupId reaches the
        /// docking state as is.
        /// </summary>
        public TabGroupLayoutInfo(
            string tabGroupId,
            string name,
            IReadOnlyList<TabLayoutInfo> panels,
            string? dockLayoutXml,
            bool isActive)
        {
            TabGroupId = tabGroupId;
            Name = name;
            // The list is not copied. Later changes to the caller's collection show through this
            // read-only view.
            Panels = panels;
            DockLayoutXml = dockLayoutXml;
            IsActive = isActive;
        }
    }
}
