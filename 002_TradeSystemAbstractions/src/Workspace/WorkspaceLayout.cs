/*
 * Immutable snapshot of a saved workspace: main-window tabs and active tab id, extra windows, tab
 * groups and an optional main-window position, all stamped with a format version. The shorter
 * constructors chain into the six-argument one and supply empty arrays for omitted lists and null
 * for the position. Those lists are therefore null only when a caller passes null explicitly.
 */
using System.Collections.Generic;
namespace TradeSystem.Abstractions.Workspace
{
    /// <summary>
    /// Layout рабочего пространства — список открытых вкладок и активная вкладка.
    /// </summary>
    public sealed class WorkspaceLayout
    {
        /// <summary>
        /// Текущая версия формата файла.
        /// </summary>
        public const int CurrentVersion = 7;

        /// <summary>
        /// Версия файла.
        /// </summary>
        public int Version { get; }

        /// <summary>
        /// Вкладки.
        /// </summary>
        public IReadOnlyList<TabLayoutInfo> Tabs { get; }

        /// <summary>
        /// Идентификатор активной вкладки (может быть null).
        /// </summary>
        public string? ActiveTabId { get; }

        /// <summary>
        /// Layouts of windows other than the main one; an empty array when built through the
        /// three-argument constructor or through Empty.
        /// </summary>
        public IReadOnlyList<WindowLayoutInfo> AdditionalWindows { get; }

        /// <summary>
        /// Группы вкладок.
        /// </summary>
        public IReadOnlyList<TabGroupLayoutInfo> TabGroups { get; }

        /// <summary>
        /// Null whenever the layout was built by any constructor other than the six-argument one.
        /// </summary>
        public WindowPositionInfo? MainWindowPosition { get; }

        /// <summary>
        /// Пустой layout.
        /// </summary>
        public static WorkspaceLayout Empty => new(CurrentVersion, System.Array.Empty<TabLayoutInfo>(), null);

        /// <summary>
        /// Tabs-only form: the extra-window and tab-group lists both become empty arrays, and no
        /// main-window position is kept.
        /// </summary>
        public WorkspaceLayout(
            int version,
            IReadOnlyList<TabLayoutInfo> tabs,
            string? activeTabId)
            : this(version, tabs, activeTabId, System.Array.Empty<WindowLayoutInfo>(), System.Array.Empty<TabGroupLayoutInfo>(), null)
        {
        }

        public WorkspaceLayout(
            int version,
            IReadOnlyList<TabLayoutInfo> tabs,
            string? activeTabId,
            IReadOnlyList<WindowLayoutInfo> additionalWindows)
            : this(version, tabs, activeTabId, additionalWindows, System.Array.Empty<TabGroupLayoutInfo>(), null)
        {
        }

        public WorkspaceLayout(
            int version,
            IReadOnlyList<TabLayoutInfo> tabs,
            string? activeTabId,
            IReadOnlyList<WindowLayoutInfo> additionalWindows,
            IReadOnlyList<TabGroupLayoutInfo> tabGroups)
            : this(version, tabs, activeTabId, additionalWindows, tabGroups, null)
        {
        }

        /// <summary>
        /// Stores every argument as passed: the version is not compared with CurrentVersion, and
        /// the lists are kept by reference rather than copied.
        /// </summary>
        public WorkspaceLayout(
            int version,
            IReadOnlyList<TabLayoutInfo> tabs,
            string? activeTabId,
            IReadOnlyList<WindowLayoutInfo> additionalWindows,
            IReadOnlyList<TabGroupLayoutInfo> tabGroups,
            WindowPositionInfo? mainWindowPosition)
        {
            Version = version;
            Tabs = tabs;
            ActiveTabId = activeTabId;
            AdditionalWindows = additionalWindows;
            TabGroups = tabGroups;
            MainWindowPosition = mainWindowPosition;
        }
    }
}
