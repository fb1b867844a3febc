namespace Render.Abstractions.OrderBook.Models;

/// <summary>How the relative offscreen-density threshold is computed.</summary>
public enum DensityThresholdMode
{
    /// <summary>Multiple of the average depth.</summary>
    AverageMultiple,

    /// <summary>A fixed absolute quantity.</summary>
    Absolute,

    /// <summary>A percentage of the maximum order size.</summary>
    ScaleFraction,
}

/// <summary>Unit used to label a density badge's distance from the current price.</summary>
public enum DensityDistanceUnit
{
    /// <summary>Distance from price as a percent of the price.</summary>
    Percent,

    /// <summary>Distance expressed in ticks.</summary>
    Ticks,

    /// <summary>Absolute price distance.</summary>
    Price,
}
