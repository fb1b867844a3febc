/*
 * Event payload that pairs an instrument key with its signal level entries; the constructor throws
 * ArgumentNullException when either is null, so handlers can read both without null checks.
 */
using System;
using System.Collections.Generic;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Abstractions.Levels;

public sealed class SignalLevelsChangedEventArgs : EventArgs
{
    public string InstrumentKey { get; }
    public IReadOnlyList<SignalLevelEntry> Levels { get; }

    public SignalLevelsChangedEventArgs(string instrumentKey, IReadOnlyList<SignalLevelEntry> levels)
    {
        InstrumentKey = instrumentKey ?? throw new ArgumentNullException(nameof(instrumentKey));
        Levels = levels ?? throw new ArgumentNullException(nameof(levels));
    }
}
