namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Maps the number of sweep levels to a visual "extremity" scale used by every
/// level-based indicator (boosted diameter, extreme pulse, amber slowdown).
///
/// Log-style ladder: deliberately quadratic in the low levels and saturating by ~13
/// so a single sweep stays small while a very deep sweep (13+ levels) reads as the
/// loudest peak. 1 → 0 (base, no boost), 2 → 18%, 3 → 40%, 5 → 62%, 8 → 82%,
/// 13+ → 100% (saturated peak). Remapped onto a tick's base→max diameter range
/// by <see cref="DiameterForLevels"/>.
/// </summary>
public static class SweepScale
{
    // Log-style fraction ladder (sorted ascending). Between thresholds it holds the
    // previous step, so the scale is a step function that climbs fast at first and
    // caps at 13+.
    private static readonly (int Levels, double Fraction)[] Ladder =
    {
        (1, 0.00), (2, 0.18), (3, 0.40), (5, 0.62), (8, 0.82), (13, 1.00)
    };

    /// <summary>Concatenated sweep depth at which the tick is treated as a max sweep (≥ this → fully saturated).</summary>
    public const int ExtremeLevels = 13;

    /// <summary>
    /// Per-tick diameter for a sweep of <paramref name="levels"/> concatenated levels,
    /// interpolated between the user's base and max diameter on the log-style scale.
    ///
    /// <para>The log scale only changes how the level count maps onto visible size:
    /// cluster-level differences dominate and the scale saturates by ~13 levels,
    /// making a max sweep read as a strong, fast tick.</para>
    /// </summary>
    public static int DiameterForLevels(int levels, int baseDiameter, int maxDiameter)
    {
        // A single level, or an empty or inverted range, gets no boost; this also keeps zero and
        // negative counts at the base size.
        if (levels <= 1 || maxDiameter <= baseDiameter)
            return baseDiameter;

        // Stays at 0 only for counts below the first step; the guard above already returns those,
        // so every later count picks up a step.
        double fraction = 0;
        foreach (var step in Ladder)
        {
            // The ladder is sorted ascending, so the last step reached wins. For example, 6 levels
            // stops at (5, 0.62) because 8 is not reached.
            if (levels >= step.Levels)
                fraction = step.Fraction;
        }

        // Example: base 6, max 16, 6 levels gives 6 + Round(10 × 0.62) = 6 + 6 = 12. Math.Round
        // rounds halves to even, so 2.5 becomes 2.
        return baseDiameter + (int)Math.Round((maxDiameter - baseDiameter) * fraction);
    }

    /// <summary>True when the sweep has reached the saturated "max" extremity (drives the pulse / amber cues).</summary>
    public static bool IsExtreme(int levels) =>
        levels >= ExtremeLevels;
}
