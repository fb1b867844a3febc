/*
 * Represents a half-open time range from Start up to, but not including, End. The constructor
 * allows End to equal Start, but such an interval contains no instant.
 */
using System;

namespace TradeSystem.Core.Cluster;

public readonly struct ClusterTimeInterval : IEquatable<ClusterTimeInterval>
{
    public DateTimeOffset Start { get; }
    public DateTimeOffset End { get; }

    public ClusterTimeInterval(DateTimeOffset start, DateTimeOffset end)
    {
        if (end < start)
            throw new ArgumentException("End time must be greater than or equal to start time.", nameof(end));

        Start = start;
        End = end;
    }

    public bool Contains(DateTimeOffset time) => time >= Start && time < End;

    /// <summary>
    /// DateTimeOffset equality compares UTC instants, so the same moments written with different
    /// offsets count as equal, and the hash agrees with this.
    /// </summary>
    public bool Equals(ClusterTimeInterval other) =>
        Start.Equals(other.Start) && End.Equals(other.End);

    public override bool Equals(object? obj) => obj is ClusterTimeInterval other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Start, End);

    /// <summary>
    /// The round-trip "o" format keeps full precision and the offset.
    /// </summary>
    public override string ToString() => $"{Start:o} - {End:o}";

    public static bool operator ==(ClusterTimeInterval left, ClusterTimeInterval right) => left.Equals(right);

    public static bool operator !=(ClusterTimeInterval left, ClusterTimeInterval right) => !left.Equals(right);
}
