/*
 * Immutable record of a window's position, size and maximized flag; unlike WindowLayoutInfo, every
 * coordinate here is a non-nullable double, so none can be left unset.
 */
namespace TradeSystem.Abstractions.Workspace
{

    /// <summary>
    /// Информация о позиции и размере окна (без вкладок).
    /// </summary>
    public sealed class WindowPositionInfo
    {
        public double Left { get; }
        public double Top { get; }
        public double Width { get; }
        public double Height { get; }
        public bool IsMaximized { get; }

        public WindowPositionInfo(double left, double top, double width, double height, bool isMaximized)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            IsMaximized = isMaximized;
        }
    }
}
