namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Shapes available for an individual trade tick on the Heatmap/DOM trade column.
/// </summary>
public enum TradeTickShape
{
    /// <summary>Half-circle capped rectangle (capsule).</summary>
    Capsule,

    /// <summary>True ellipse.</summary>
    Oval,

    /// <summary>Sharp rectangle.</summary>
    Rectangle,

    /// <summary>Thin horizontal line segment.</summary>
    Line,

    /// <summary>True circle.</summary>
    Circle,
}
