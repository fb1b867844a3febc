namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// How a tile's "Offscreen" density indicator picks and labels off-view concentrations.
/// </summary>
public sealed class OffScreenDensitySettings
{
    /// <summary>True to show offscreen density badges.</summary>
    public bool Enabled { get; init; }

    /// <summary>How the relative threshold is computed.</summary>
    public DensityThresholdMode ThresholdMode { get; init; }

    /// <summary>Multiple of the average depth a level must reach (AverageMultiple mode).</summary>
    public decimal AverageMultiplier { get; init; }

    /// <summary>Absolute quantity a level must reach (Absolute mode).</summary>
    public decimal AbsoluteThreshold { get; init; }

    /// <summary>Percent of the maximum size a level must reach (ScaleFraction mode).</summary>
    public decimal ScaleFractionPercent { get; init; }

    /// <summary>Maximum badges shown per side.</summary>
    public int MaxPerSide { get; init; }

    /// <summary>Scan range, in percent.</summary>
    public decimal ScanRangePercent { get; init; }

    /// <summary>Unit used for the distance label.</summary>
    public DensityDistanceUnit DistanceUnit { get; init; }

    /// <summary>True to show the absolute price of the badge.</summary>
    public bool ShowPrice { get; init; }

    /// <summary>True to show the distance from price.</summary>
    public bool ShowDistance { get; init; }

    /// <summary>Defaults: enabled, 3 per side, scale-fraction threshold mode.</summary>
    public static OffScreenDensitySettings Default { get; } = new()
    {
        Enabled = true,
        ThresholdMode = DensityThresholdMode.ScaleFraction,
        AverageMultiplier = 5m,
        AbsoluteThreshold = 0m,
        ScaleFractionPercent = 25m,
        MaxPerSide = 3,
        ScanRangePercent = 0m,
        DistanceUnit = DensityDistanceUnit.Percent,
        ShowPrice = true,
        ShowDistance = true,
    };
}
