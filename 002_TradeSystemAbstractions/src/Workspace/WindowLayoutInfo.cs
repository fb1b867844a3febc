using System;
using System.Collections.Generic;

using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Abstractions.Workspace
{

    /// <summary>
    /// Информация о layout одного окна (для сохранения в DockLayoutManager).
    /// </summary>
    public sealed class WindowLayoutInfo
    {
        /// <summary>
        /// Вкладки окна.
        /// </summary>
        public IReadOnlyList<TabLayoutInfo> Tabs { get; }

        /// <summary>
        /// Координата Left окна (null = не задана).
        /// </summary>
        public double? Left { get; }

        /// <summary>
        /// Координата Top окна (null = не задана).
        /// </summary>
        public double? Top { get; }

        /// <summary>
        /// Ширина окна (null = не задана).
        /// </summary>
        public double? Width { get; }

        /// <summary>
        /// Высота окна (null = не задана).
        /// </summary>
        public double? Height { get; }

        /// <summary>
        /// XML-содержимое layout окна.
        /// </summary>
        public string? DockLayoutXml { get; }

        /// <summary>
        /// Имя окна.
        /// </summary>
        public string? Name { get; }

        /// <summary>
        /// Группы вкладок в окне (для сохранения layout DX-навигации).
        /// </summary>
        public IReadOnlyList<TabGroupLayoutInfo> TabGroups { get; }

        /// <summary>
        /// Развернуто ли окно. Сохраняем отдельно от координат
        /// (<see cref="Left"/>/<see cref="Top"/>/<see cref="Width"/>/<see cref="Height"/>),
        /// чтобы разворачивать окно при восстановлении.
        /// </summary>
        public bool IsMaximized { get; }

        /// <summary>
        /// Часовая зона часов окна. Дефолт <see cref="ClockTimeZone.Local"/>.
        /// </summary>
        public ClockTimeZone ClockTimeZone { get; }

        /// <summary>
        /// Shortest form: no tab groups, not maximized, local clock. It uses a fresh empty array so
        /// TabGroups is never null.
        /// </summary>
        public WindowLayoutInfo(
            IReadOnlyList<TabLayoutInfo> tabs,
            double? left,
            double? top,
            double? width,
            double? height,
            string? dockLayoutXml = null,
            string? name = null)
            : this(tabs, left, top, width, height, dockLayoutXml, name, Array.Empty<TabGroupLayoutInfo>(), false,
                   ClockTimeZone.Local)
        {
        }

        /// <summary>
        /// Same as the full form, except the clock zone is fixed to ClockTimeZone.Local.
        /// </summary>
        public WindowLayoutInfo(
            IReadOnlyList<TabLayoutInfo> tabs,
            double? left,
            double? top,
            double? width,
            double? height,
            string? dockLayoutXml,
            string? name,
            IReadOnlyList<TabGroupLayoutInfo> tabGroups,
            bool isMaximized = false)
            : this(tabs, left, top, width, height, dockLayoutXml, name, tabGroups, isMaximized,
                   ClockTimeZone.Local)
        {
        }

        /// <summary>
        /// Coordinates may each be null independently. IsMaximized is kept apart from them so the
        /// restored window can be maximized after its normal bounds are applied.
        /// </summary>
        public WindowLayoutInfo(
            IReadOnlyList<TabLayoutInfo> tabs,
            double? left,
            double? top,
            double? width,
            double? height,
            string? dockLayoutXml,
            string? name,
            IReadOnlyList<TabGroupLayoutInfo> tabGroups,
            bool isMaximized,
            ClockTimeZone clockTimeZone)
        {
            Tabs = tabs;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            DockLayoutXml = dockLayoutXml;
            Name = name;
            TabGroups = tabGroups;
            IsMaximized = isMaximized;
            ClockTimeZone = clockTimeZone;
        }
    }
}
