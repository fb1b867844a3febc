/*
 * Mutable settings for chart drawing tools: one style entry per shape kind, plus flags for the
 * tools panel, magnet and trade box, and a right offset of 3 bars. Every property has a non-null
 * default, so a fresh instance works without setup, and each style starts at width 2 with no
 * colors.
 */
namespace TradeSystem.Abstractions.Settings;

public sealed class GlobalChartDrawingSettings
{
    public ShapeStyleEntry Line { get; set; } = new();
    public ShapeStyleEntry Rect { get; set; } = new();
    public ShapeStyleEntry Ray { get; set; } = new();
    public ShapeStyleEntry HLine { get; set; } = new();
    public ShapeStyleEntry HRay { get; set; } = new();
    public ShapeStyleEntry SignalLevel { get; set; } = new();
    public ShapeStyleEntry Pencil { get; set; } = new();
    public ShapeStyleEntry Label { get; set; } = new();
    public bool ToolsPanelCollapsed { get; set; }
    public bool MagnetEnabled { get; set; }
    public bool ShowTradeBox { get; set; } = true;
    public int RightOffsetBars { get; set; } = 3;
}

public sealed class ShapeStyleEntry
{
    public int Width { get; set; } = 2;
    public string? Color { get; set; }
    public string? FillColor { get; set; }
}
