/*
 * Event payload that pairs an instrument key with its decimal price levels; the constructor throws
 * ArgumentNullException when either argument is null.
 */
using System;
using System.Collections.Generic;

namespace TradeSystem.Abstractions.Levels;

public sealed class LevelsChangedEventArgs : EventArgs
{
    public string InstrumentKey { get; }
    public IReadOnlyList<decimal> Levels { get; }

    public LevelsChangedEventArgs(string instrumentKey, IReadOnlyList<decimal> levels)
    {
        InstrumentKey = instrumentKey ?? throw new ArgumentNullException(nameof(instrumentKey));
        Levels = levels ?? throw new ArgumentNullException(nameof(levels));
    }
}
